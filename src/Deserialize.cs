using System;
using System.Reflection.Emit;

namespace zaldarel {
/// Sets the attribute Deserialize for a class.
public class Deserialize: Attribute {}

}
