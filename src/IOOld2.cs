/*
 * Gives the partial IOOld2 class an empty parameterless constructor; the class holds nested types
 * such as AClient.
 */
namespace zaldarel
{
    public partial class IOOld2
    {
        public IOOld2()
        {
        }
    }
}
