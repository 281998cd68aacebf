/*
 * Encodes the six axis-aligned directions as Direction90 and the 24 axis-aligned orientations of a
 * cube as Rotation90. A Rotation90 value r is read as two perpendicular directions: DirectionZ
 * comes from r/4, and DirectionX comes from r/8 and r%8. The * operator applies an orientation to
 * a direction by looking the pair up in a table built on first use. Inversed and the conversions
 * to and from Quaternion link these discrete values to continuous rotations. Both static tables
 * are kept once built.
 */
using SixLabors.ImageSharp.PixelFormats;
using System;

namespace zaldarel {
    namespace Geometry{
        /// <summary>
        /// Values pair opposite directions as 0/1, 2/3 and 4/5, so negation only swaps within a
        /// pair. The constructor and the casts do not check the range; only unary minus rejects a
        /// Value above 5.
        /// </summary>
        public struct Direction90 {
            public byte Value;
            public Direction90(byte Value) {
                this.Value=Value;
            }
            static public Direction90 Left => new(0);
            static public Direction90 Right => new(1);
            static public Direction90 Down => new(2);
            static public Direction90 Up => new(3);
            static public Direction90 Back => new(4);
            static public Direction90 Forward => new(5);
            static public explicit operator int(Direction90 a) => a.Value;
            static public explicit operator byte(Direction90 a) => a.Value;
            /// <summary>
            /// There is no range check here. An out-of-range result only fails later, in unary
            /// minus or in Rotation90's table lookups.
            /// </summary>
            static public explicit operator Direction90(int a) => new((byte)a);
            static public explicit operator Direction90(byte a) => new(a);
            static public byte Count => 6;
            static public Direction90 operator -(Direction90 direction90) {
                // Example: Up (3) maps to Down, and Forward (5) maps to Back. Any Value above 5
                // throws.
                return direction90.Value switch {
                    0=>Right,
                    1=>Left,
                    2=>Up,
                    3=>Down,
                    4=>Forward,
                    5=>Back,
                    _=>throw new ArgumentOutOfRangeException(nameof(direction90))
                };
            }
        }
        public readonly partial struct Rotation90{
            /// <summary>
            /// Valid values are 0..23. The implicit conversion from byte accepts anything, and a
            /// value of 24 or more only throws once DirectionX or DirectionZ is read.
            /// </summary>
            readonly byte Rotation;
            public static implicit operator byte(in Rotation90 a)=>a.Rotation;
            public static implicit operator Rotation90(in byte a)=>new(a);
            public Rotation90(byte Rotation)=>this.Rotation=Rotation;
            /// <summary>
            /// Six choices of Z' times four perpendicular X' for each gives 24.
            /// </summary>
            public static byte Count=>24;
            /// <summary>
            /// Each block of four consecutive values shares one Z': 0..3 give Forward, 4..7 give
            /// Back, 8..11 give Right, and so on.
            /// </summary>
            private Direction90 DirectionZ => (Rotation/4) switch{
                    0=>Direction90.Forward,
                    1=>Direction90.Back,
                    2=>Direction90.Right,
                    3=>Direction90.Left,
                    4=>Direction90.Up,
                    5=>Direction90.Down,
                    _=>throw new ArgumentOutOfRangeException()
                };
            /// <summary>
            /// Rotation/8 picks the two axis pairs perpendicular to the Z' of that block of eight,
            /// and Rotation%8 picks one of their four signs, so the four values in a block get four
            /// different X'. Example: Rotation 9 has Z' = Right (9/4 = 2), and 9%8 = 1 selects d
            /// from (Up, Down, Forward, Back), so X' = Back.
            /// </summary>
            private Direction90 DirectionX =>  ((Rotation/8) switch{
                    0=>(Direction90.Right,Direction90.Left,Direction90.Up,Direction90.Down),
                    1=>(Direction90.Up,Direction90.Down,Direction90.Forward,Direction90.Back),
                    2=>(Direction90.Forward,Direction90.Back,Direction90.Right,Direction90.Left),
                    _=>throw new ArgumentOutOfRangeException()
                }) switch {
                    {Item1:var a,Item2:var b,Item3:var c,Item4:var d}=>(
                        (Rotation%8) switch{
                            0=>a,1=>d,2=>b,3=>c,
                            4=>a,5=>c,6=>b,7=>d,
                            _=>throw new ArgumentOutOfRangeException()
                        }
                    )
                };
            /// <summary>
            /// Looks the pair up in the table that Rotate fills on first use.
            /// </summary>
            public static Direction90 operator *(in Rotation90 a,in Direction90 b) => Rotate[(a,b)];
            /// <summary>
            /// All 24 x 6 pairs: X' = DirectionX, Z' = DirectionZ, Y' = Z' x X'; Right/Left go to
            /// +-X', Up/Down to +-Y', Forward/Back to +-Z'.
            /// </summary>
            static System.Collections.Generic.Dictionary<ValueTuple<Rotation90,Direction90>,Direction90> Rotate{
                // The table is assigned to _Rotate only after every entry is added, so a caller
                // sees either null or the complete table.
                get{
                    if(_Rotate==null){
                        var table=new System.Collections.Generic.Dictionary<ValueTuple<Rotation90,Direction90>,Direction90>();
                        foreach(byte i in global::zaldarel.Extension.Range(Count)){
                            var r=(Rotation90)i;
                            Vector<int> x=r.DirectionX,z=r.DirectionZ;
                            var y=z.Cross(x);
                            foreach(byte d in global::zaldarel.Extension.Range(Direction90.Count)){
                                // Each input direction becomes the signed new axis of the same
                                // kind. Example: for Rotation 9 (X' = Back, Z' = Right), input
                                // Right maps to Back and input Forward maps to Right.
                                var v=((Direction90)d).Value switch{0=>-x,1=>x,2=>-y,3=>y,4=>-z,_=>z};
                                table.Add((r,(Direction90)d),(Direction90)v);
                            }
                        }
                        _Rotate=table;
                    }
                    return _Rotate;
                }
            }

            static System.Collections.Generic.Dictionary<ValueTuple<Rotation90,Direction90>,Direction90> _Rotate;
            static System.Collections.Generic.Dictionary<Rotation90,Rotation90> _Inversed;
            /// <summary>
            /// Built on first access: each orientation is converted to a float Quaternion,
            /// conjugated, and snapped back through the explicit conversion at the end of this
            /// struct. Looking up a value with no entry throws KeyNotFoundException.
            /// </summary>
            public Rotation90 Inversed{
                get{
                    if(_Inversed==null){
                        _Inversed=new();
                        foreach(byte i in global::zaldarel.Extension.Range(Count)){
                            var current=(Rotation90)i;
                            _Inversed.Add(current,(Rotation90)((Quaternion)current).Inversed);
                        }
                    }
                    return _Inversed[this];
                }
            }
            /// <summary>
            /// Compares the raw byte, so two out-of-range values are equal when their bytes match.
            /// </summary>
            public static bool operator==(Rotation90 a,Rotation90 b) => a.Rotation == b.Rotation;
            public static bool operator!=(Rotation90 a,Rotation90 b) => a.Rotation !=b.Rotation;
            /// <summary>
            /// Only another boxed Rotation90 can be equal; null or any other type gives false.
            /// </summary>
            public override bool Equals(object o) => o is null || GetType()!=o.GetType() ? false : Rotation==((Rotation90)o).Rotation;
            /// <summary>
            /// Passes Right and Forward together with this orientation's X' and Z', so the
            /// quaternion is built from where those two base axes go. The float version below does
            /// the same in float.
            /// </summary>
            public static implicit operator Double.Quaternion(in Rotation90 a) => Double.Quaternion.FormQuaternion(Vector<double>.Right,Vector<double>.Forward,(Vector<double>)a.DirectionX,(Vector<double>)a.DirectionZ);
            public static implicit operator Quaternion(in Rotation90 a) => Quaternion.FormQuaternion(Vector<float>.Right,Vector<float>.Forward,(Vector<float>)a.DirectionX,(Vector<float>)a.DirectionZ);
            /// <summary>
            /// Snaps any rotation to the nearest of the 24 orientations by the smallest angle; a
            /// tie keeps whichever zaldarel.Min favours.
            /// </summary>
            public static explicit operator Rotation90(Double.Quaternion rotation)=>zaldarel.Min(global::zaldarel.Extension.Range(Count),i=>rotation.Angle((Double.Quaternion)(Rotation90)i)).Item1;
            /// <summary>
            /// Float counterpart of the conversion above. Quaternion.Angle uses the absolute dot
            /// product, so q and -q snap to the same orientation.
            /// </summary>
            public static explicit operator Rotation90(Quaternion rotation)=>zaldarel.Min(global::zaldarel.Extension.Range(Count),i=>rotation.Angle((Quaternion)(Rotation90)i)).Item1;
        }
    }
}
