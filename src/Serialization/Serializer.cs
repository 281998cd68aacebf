/*
 * Maps each Type to the ISerializeAs that handles it, generating and caching one on first request.
 * On a miss every generator in the shared static list is asked. Among those returning a
 * serializer, the one with the smallest Item1 is kept, with ties going to the earlier generator.
 * The cache belongs to each Serializer instance and can be overridden through the indexer's
 * setter.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using static zaldarel.Serialization.Serialize;

namespace zaldarel.Serialization
{
    /// <summary>
    /// 将对象序列化为 <see cref="Element"/> 的类
    /// </summary>
    public class Serializer
    {
        /// <summary>
        /// 序列化类的序列化程序生成器集合，默认值为：ByInterface, ByType, ByMember, ByEnumerator
        /// </summary>
        private static List<ISerializerGenerator> SerializerGenerator = new List<ISerializerGenerator>
        {
            new ByInterface(),
            new ByType(),
            new ByMember(),
            new ByEnumerator()
        };

        /// <summary>
        /// 序列化程序集合 - 获取指定 Type 类型的序列化程序
        /// <br/>如果不存在给定类型对应的序列化程序，则根据 <see cref="SerializerGenerator"/> 中的生成器按优先级生成
        /// <para>返回 null 如果给定类型的所有生成器都无法生成序列化程序</para>
        /// <br/>这可能导致性能下降，所以请进行缓存
        /// </summary>
        public ISerializeAs this [ Type type ]
        {
            get
            {
                if( serializer.ContainsKey( type ) ) return serializer[ type ];
                else
                {
                    // ToArray runs Generate on every generator, even when an earlier one already
                    // succeeded.
                    var d = ( from i in SerializerGenerator select i.Generate( type ) ).Where( i => i.Item2 != null ).ToArray();
                    // A type no generator handles is cached as null, so later lookups return null
                    // without asking the generators again.
                    if( d.Length == 0 ) { serializer.Add( type, null ); return null; }
                    else
                    {
                        // Example: (1, a) from ByType and (0, b) from ByMember picks b; with equal
                        // Item1 the first in list order wins.
                        var p = ( from i in d select i.Item1 ).Min();
                        var o = ( from i in d where i.Item1 == p select i ).First();
                        serializer.Add( type, o.Item2 );
                        return serializer[ type ];
                    }
                }
            }
            set
            {
                // Setting replaces any cached entry, including a generated one or a cached null.
                if( serializer.ContainsKey( type ) )
                    serializer[ type ] = value;
                else serializer.Add( type, value );
            }
        }
        Dictionary<Type, ISerializeAs> serializer = new Dictionary<Type, ISerializeAs>();
    }
}
