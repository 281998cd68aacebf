/*
 * Declares shared contracts: custom serialization hooks, indexed sequences, 2D and 3D
 * integer-addressed matrices, geometry shapes, stream endpoints and member access for
 * serialization. The file holds only interfaces and one enum, so all behaviour comes from
 * implementers. The generic ISerializeAs family nests so that each dictionary form is an array of
 * key/value tuples.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace zaldarel
{
    /// <summary>
    /// Base of the three internal serialization hooks. Each derived form turns an object into a
    /// sequence of values, pairs or string-keyed entries, reports the element types it expects
    /// back, and fills an object passed by ref from such a sequence.
    /// </summary>
    interface ICustomSerialize
    {
        bool IsCountable { get; }
        int SerializablePriority(Type type);
    }
    interface ICustomSerializeAsArray : ICustomSerialize
    {
        IEnumerable<(object v, Type type)> Serialize(object o, Type type);
        IEnumerable<Type> DeserializeType(Type type);
        void Deserialize(Type type, ref object o, IEnumerable<object> enumerable);
    }
    interface ICustomSerializeAsDictionary : ICustomSerialize
    {
        IEnumerable<(object,object, Type)> Serialize(object o, Type type);
        IEnumerable<(Type, Type)> DeserializeType(Type type);
        void Deserialize(Type type, ref object o, IEnumerable<(object, object)> enumerable);
    }
    interface ICustomSerializeAsStringDictionary : ICustomSerialize
    {
        IEnumerable<(string k, object v, Type type)> Serialize(object o, Type type);
        IEnumerable<Type> DeserializeType(Type type);
        void Deserialize(Type type, ref object o, IEnumerable<(string k, object v)> enumerable);
    }

    /// <summary>
    /// Adds Count and positional reads to a sequence; the polygon interfaces build on it.
    /// </summary>
    public interface IIndexedEnumerable<T> : IEnumerable<T>
    {
        int Count { get;}
        T this[int index] { get; }
    }

    /// <summary>
    /// Integer coordinates address cells for both reading and writing, while the double-coordinate
    /// indexers are read-only. Enumeration yields each position with its value, and Range limits
    /// that to positions between Min and Max.
    /// </summary>
    public interface IMatrixInf<T> : System.Collections.Generic.IEnumerable<(Geometry2D.Vector<int> Position, T Value)>
    {
        T this[int x, int y] { get; set; }
        T this[in Geometry2D.Vector<int> pos] { get; set; }
        T this[double x, double y] { get; }
        T this[in Geometry2D.Vector<double> pos] { get; }
        System.Collections.Generic.IEnumerable<(Geometry2D.Vector<int>, T)> Range(Geometry2D.Vector<int> Min, Geometry2D.Vector<int> Max);

        void Clear();
    }
    public interface IMatrix<T> : IMatrixInf<T>
    {
        Geometry2D.Vector<int> Size { get; }
    }
    /// <summary>
    /// 3D counterpart of IMatrixInf with the same split between writable integer indexers and
    /// read-only double indexers. It adds Set overloads and Face, which takes a Byte axis and a
    /// position.
    /// </summary>
    public interface IMatrix3DInf<T> : System.Collections.Generic.IEnumerable<(Geometry.Vector<int> pos, T value)>
    {
        T this[int x, int y, int z] { get; set; }
        T this[in Geometry.Vector<int> pos] { get; set; }
        T this[double x, double y, double z] { get; }
        T this[in Geometry.Vector<double> pos] { get; }
        System.Collections.Generic.IEnumerable<(Geometry.Vector<int> pos, T value)> Range(in Geometry.Vector<int> Min, in Geometry.Vector<int> Max);

        void Clear();
        System.Collections.Generic.HashSet<int> Set(T item, System.Collections.Generic.IEnumerable<Geometry.Vector<int>> pos, bool removeSample = true);
        void Set(IMatrix3D<T> Operator, in Geometry.Vector<int> Pos, bool EmptyAsRemove = true);
        System.Collections.Generic.IEnumerable<(Geometry.Vector<int> pos, T value)> Face(Byte Axis, int Position);

    }
    public interface IMatrix3D<T> : IMatrix3DInf<T>
    {
        Geometry.Vector<int> Size { get; }
    }

    public enum SerializeType
    {
        Binary,
        Json,
        Dictionary
    }
    public interface ISerializeAsType<T>
    {
        T Serialize { get; }
    }
    /// <summary>
    /// Each step fixes a generic argument: ISerializeAsDictionary&lt;TValue&gt; uses string keys,
    /// and the non-generic form uses string keys with object values, so its Serialize yields
    /// IEnumerable&lt;(string, object)&gt;.
    /// </summary>
    public interface ISerializeAsArray<T> : ISerializeAsType<IEnumerable<T>> { }
    public interface ISerializeAsDictionary<TKey, TValue> : ISerializeAsArray<(TKey, TValue)> { }
    public interface ISerializeAsDictionary<TValue> : ISerializeAsDictionary<string, TValue> { }
    public interface ISerializeAsDictionary : ISerializeAsDictionary<object> { }
}
namespace zaldarel.Game
{
    public interface IVoxelBlock<T>
    {
        T Type { get; }
    }
}
namespace zaldarel.Geometry
{
    public interface IPolygon<T> : IIndexedEnumerable<Vector<T>> where T : IComparable<T>
    {
        Vector<T>[] Vertex { get; }
        List<IPolygon<T>> Hole { get; }
        Vector<T> NormalNonNormalized { get; }
        Vector<T> Normal { get; }
        T AreaSquaredWithoutHole { get; }
        Triangle<T>[] Triangle { get; }
        IPolygon<T> Reversed { get; }
        IPolygon<T> Simplified { get; }
        RayPlane<T> Plane { get; }
    }

    public interface IMesh<T> where T : IComparable<T>
    {
        Vector<T>[] Vertex { get; }
        (int x, int y, int z)[] TriangleVertex { get; }
        Triangle<T>[] Triangle { get; }
        int Count { get; }
        T Volume { get; }
        IMesh<T> Reversed { get; }
        bool IsComplete { get; }
    }
    /// <summary>
    /// Internal quaternion contract in which TFinal is the type returned by Inversed and
    /// RealPositived and taken by Angle.
    /// </summary>
    interface IQuaternion<TFinal,T>
    {
        T x { get; }
        T y { get; }
        T z { get; }
        T w { get; }
        T this[int index] { get; }

        TFinal Inversed { get; }
        TFinal RealPositived { get; }
        T[] EulerAngles { get; }
        T Angle(in TFinal b);
    }
}

namespace zaldarel.Geometry2D
{
    /// <summary>
    /// Three IPolygon interfaces live in separate namespaces; the two 2D ones expose only Vertex
    /// and Reversed over an indexed sequence of vectors.
    /// </summary>
    public interface IPolygon<T> : IIndexedEnumerable<Vector<T>> where T: IComparable<T>
    {
        Vector<T>[] Vertex { get; }
        IPolygon<T> Reversed { get; }
    }
}

namespace zaldarel.Geometry2D.Float
{
    public interface IPolygon : IIndexedEnumerable<Vector>
    {
        Vector[] Vertex { get; }
        IPolygon Reversed { get; }
    }
}
namespace zaldarel.Stream
{
    public interface IStreamWriter<T>
    {
        void Write(T value);
    }
    public interface IStreamReader<T> : IEnumerator<T> { }
}

namespace zaldarel.Serialization
{
    /// <summary>
    /// Type and Name carry the Serialize attribute, and Get and Set take the target object as an in
    /// parameter.
    /// </summary>
    public interface IMember
    {
        [global::zaldarel.Serialize]
        Type Type { get; set; }
        [global::zaldarel.Serialize]
        string Name { get; set; }
        object Get(in object o);
        void Set(in object o, object v);
    }
    public interface ISerializeAs { }
    public interface ISerializerGenerator
    {
        (int, ISerializeAs) Generate(Type type);
    }

}
