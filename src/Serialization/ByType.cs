/*
 * Supplies fixed serializers, both scored int.MaxValue, for two special cases: enums, described
 * only by their underlying integer type, and Type objects, written as their full name string.
 * Nullable<> types make Generate throw, and every other type gets (-1, null).
 */
using System;
using zaldarel;


namespace zaldarel.Serialization
{
    public static partial class Serialize
    {
        public class ByType : ISerializerGenerator
        {
            public (int, ISerializeAs) Generate(Type type)
            {
                if (type.BaseType == typeof(Enum))
                {
                    return (int.MaxValue, new ExplicitSerializer(type, Enum.GetUnderlyingType(type)));
                }
                // typeof(Type).GetType() is the runtime's concrete Type class, so both the
                // declared Type and its runtime class match here.
                if (type == typeof(Type) || type == typeof(Type).GetType())
                {
                    // Null converts to null both ways through the ?. operators; a stored name is
                    // turned back into a Type by ToType.
                    var s = new Serializer(
                            type,
                            typeof(string),
                            (o => ((Type)o)?.FullName),
                            (o => ((string)o)?.ToType())
                        );
                    return (int.MaxValue, s);
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    throw new Exception("o0SerializerByType: Did Not Define Serializer For Nullable<> Type");
                return (-1, null);
            }

            /// <summary>
            /// Carries only DeserializeType, the enum's underlying type; its Serialize and
            /// DeserializeNew are null, so it holds no conversion delegates.
            /// </summary>
            public class ExplicitSerializer : IAsType
            {                
                Func<object, object> IAsType.Serialize => null;

                public System.Type DeserializeType { get; set; }

                bool IAsType.RequireInitialized => false;

                Func<object, object> IAsType.DeserializeNew => null;

                DAsTypeDeserializeExist IAsType.DeserializeExist => null;

                public ExplicitSerializer(Type type, Type TargetType)
                {
                    DeserializeType = TargetType;
                }
            }
            public class Serializer : IAsType
            {
                public Func<object, object> Serialize { get; set; }

                bool IAsType.RequireInitialized => false;

                public Func<object, object> DeserializeNew { get; set; }
                DAsTypeDeserializeExist IAsType.DeserializeExist => null;

                public Type DeserializeType { get; set; }

                public Serializer(Type type, Type TargetType, Func<object, object> Serialize, Func<object, object> DeserializeNew)
                {
                    DeserializeType = TargetType;
                    this.Serialize = Serialize;
                    this.DeserializeNew = DeserializeNew;
                }
            }
        }
    }
}
