/*
 * Describes one serializable member of an object through its type, its name, and getter and setter
 * delegates working on object. The MemberInfo constructor builds these delegates through
 * Reflection helpers. It rejects interface and IntPtr or UIntPtr types, and any member it cannot
 * build a getter or setter for. The second constructor stores what it is given, and Get and Set
 * (with the IMember forms forwarding to them) call the delegates.
 */
using System;
using System.Reflection;
using zaldarel.Emit;

namespace zaldarel.Serialization
{
    /// <summary>
    /// 表示序列化对象成员
    /// </summary>
    public class Member: IMember
    {
        /// <summary>
        /// 成员的类型
        /// </summary>
        [global::zaldarel.Serialize] public Type Type { get; set; }
        /// <summary>
        /// 成员名
        /// </summary>
        [global::zaldarel.Serialize] public string Name { get; set; }
        /// <summary>
        /// Get rewraps any NullReferenceException from this delegate, including one from a null
        /// object, as a new one naming Type.
        /// </summary>
        public Func<object, object> Getter { get; set; }
        public Action<object, object> Setter { get; set; }

        /// <summary>
        /// 获取此成员指向对象的值
        /// </summary>
        /// <param name="o">指向的对象</param>
        /// <returns>成员值</returns>
        public object Get( in object o ) { try { return Getter( o ); } catch ( NullReferenceException ) { throw new NullReferenceException( " zaldarel.Serialization Member: Type " + Type.Name + " is null" ); } }
        /// <summary>
        /// 将此成员指向对象的值设定为 v
        /// </summary>
        /// <param name="o">指向的对象</param>
        /// <param name="v">要设定的值</param>
        public void Set( in object o, object v ) => Setter( o, v );

        /// <summary>
        /// 使用 <see cref="System.Reflection"/> 中的成员类型构造器初始化成员部分数据
        /// </summary>
        /// <param name="Info">用于初始化成员的成员类型构造器</param>
        /// <param name="Name">成员名，如果为空则使用 Info 的 DeclaringName</param>
        public Member( MemberInfo Info, string Name = null )
        {
            Type = Reflection.DeclaringType( Info );
            // A member typed as an interface is refused, since its concrete type cannot be known
            // from this Type.
            if( Type.IsInterface ) throw new Exception( "zaldarel Member Cannot Serialize Interface: " + Type + " " + Name + " , Do Not Support Polymorphism" );
            if( Type == typeof( IntPtr ) || Type == typeof( UIntPtr ) ) throw new Exception( "zaldarel Member Cannot Serialize IntPtr");
            
            this.Name = Name ?? Reflection.DeclaringName( Info );

            Getter = Reflection.MakeGetter( Info );
            // Readonly fields are written through FieldInfo.SetValue instead of a delegate from
            // MakeSetter.
            if( Info is FieldInfo fi && fi.IsInitOnly ) Setter = fi.SetValue;
            else Setter = Reflection.MakeSetter( Info );
            // Both accessors are required, so a member that cannot be read or written fails at
            // construction instead of during serialization.
            if( Getter == null ) throw new Exception( "zaldarel Cannot Make Getter: " + Info.To( typeof(String) ) );
            if( Setter == null ) throw new Exception( "zaldarel Cannot Make Setter: " + Info.To( typeof(String) ) );
        }
        
        /// <summary>
        /// No checks are made here; a null Getter or Setter only fails when Get or Set is called.
        /// </summary>
        public Member( Type Type, string Name, Func<object, object> Getter, Action<object, object> Setter )
        {
            this.Type = Type;
            this.Name = Name;
            this.Getter = Getter;
            this.Setter = Setter;
        }

        object IMember.Get( in object o ) => Get(in o);
        void IMember.Set( in object o, object v ) => Set( in o, v );
    }
}
