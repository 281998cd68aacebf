/*
 * Converts objects to JSON text and parses JSON-like text back into typed objects through
 * reflection. ToJson walks a value recursively and picks a format for each type: custom
 * serializers from Serialize.ByDictionary and Serialize.ByFunc, Type names, primitives, byte
 * arrays as base64, value tuples as arrays, key-value collections as objects, other enumerables as
 * arrays, and all else member by member, with optional CRLF-and-tab indentation. FromJson reads
 * from a shared seek index that every helper advances past what it consumed, and the target type
 * decides how each value is read. Values with no type are skipped, and values typed object are
 * kept as raw text in Serialize.Object. Parsing is lenient: any of ( [ { opens a collection,
 * quoted numbers are accepted, and unreadable scalars fall back to TypeReal.Default() instead of
 * throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace zaldarel {
	public static class Json {
		/// <summary>
		/// Escapes only the quote, the backslash and the five control characters \n \t \r \f \b.
		/// Every other character, including other control characters and non-ASCII text, is copied
		/// unchanged, and the result is wrapped in quotes.
		/// </summary>
		private static string StringToJson(this string s) {
			string R = "";
			for (int i = 0; i < s.Length; i++)
				switch (s[i]) {
					case '"': R += "\\\""; break;
					case '\\': R += "\\\\"; break;
					case '\n': R += "\\n"; break;
					case '\t': R += "\\t"; break;
					case '\r': R += "\\r"; break;
					case '\f': R += "\\f"; break;
					case '\b': R += "\\b"; break;
					default: R += s[i].ToString(); break;
				}
			return "\"" + R + "\"";
		}
		/// <summary>
		/// Returns a CRLF followed by indent tabs. With indent 0 it gives just CRLF, so callers
		/// only use it when their layout flag is set.
		/// </summary>
		private static string IndentToJson(int indent) {
			string R = "\r\n";
			for (int i = 0; i < indent; i++) R += "\t";
			return R;
		}

		private static void ToJsonDictionary(this object o, Type type, ref string S, int indent, IEnumerable<(string Name, object Value, Type Type)> l) {
			if (l == null) { S += "null"; return; }

			// Lines break only when pretty printing is on and there are at least two entries, so a
			// single entry stays inline as {"a":1}. Entries sit at indent and the closing brace
			// returns to indent - 1.
			bool m = indent != 0 && l.Count() > 1;
			S += "{" + (m ? IndentToJson(indent) : "");

			foreach (var (i, tv) in l.WithIndex()) {
				var (k, v, t) = tv;
				if (i != 0) S += "," + (m ? IndentToJson(indent) : "");
				S += k.StringToJson() + (m ? ": " : ":");
				// Nested values go one level deeper only in the multi-line layout.
				v.ToJson(t, ref S, m ? indent + 1 : indent);
			}

			S += (m ? IndentToJson(indent - 1) : "") + "}";
		}

		private static void ToJson(this object o, Type type, ref string S, int indent) {
			// o.Equals(null) also catches objects whose Equals reports equality with null.
			if (o == null || o.Equals(null)) { S += "null"; return; }
			// A declared type of object says nothing about the format, so the runtime type is used
			// instead.
			if (type == typeof(object)) type = o.GetType();
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) {
				o = type.GetProperty("Value").GetValue(o);
				type = type.GenericTypeArguments[0];
			}

			// Custom serializers are tried before any built-in format, so a registered converter
			// overrides the handling of primitives, collections and members. The single-value form
			// of ByFunc is checked before its dictionary form.
			if (Serialize.ByDictionary.IsSerializable(type))
				o.ToJsonDictionary(type, ref S, indent, ((ICustomSerializeAsStringDictionary)Serialize.ByDictionary).Serialize(o, type));

			else if (Serialize.ByFunc.IsSerializableAsSingleValue(type)) {
				// The converter supplies a substitute value and its type, which are written by
				// recursing, so the substitute may itself be any supported type.
				Type t = Serialize.ByFunc.SerializeInfoSingleValue(type);
				object v = Serialize.ByFunc.SerializeSingleValue(type, o);
				v.ToJson(t, ref S, indent);
			}

			else if (Serialize.ByFunc.IsSerializable(type))
				o.ToJsonDictionary(type, ref S, indent, Serialize.ByFunc.SerializeAsDictionary(o, type));

			else if (type == typeof(Type) || type == typeof(Type).GetType())
				S += (((Type)o).FullName ?? ((Type)o).Name).StringToJson();

			else {
				// Enums are written as their underlying integer, not their name.
				if (type.BaseType == typeof(Enum)) type = Enum.GetUnderlyingType(type);
				switch (type.FullName) {
					// bool.ToString gives True or False, so it is lower-cased to true or false.
					case "System.Boolean": S += ((bool)o).ToString().ToLower(); return;
					case "System.Char": S += ((char)o).ToString().StringToJson(); return;
					case "System.String": S += ((string)o).StringToJson(); return;
					case "System.Byte": S += ((byte)o).ToString(); return;
					case "System.UInt16": S += ((UInt16)o).ToString(); return;
					case "System.UInt32": S += ((UInt32)o).ToString(); return;
					case "System.UInt64": S += ((UInt64)o).ToString(); return;
					case "System.Int16": S += ((Int16)o).ToString(); return;
					case "System.Int32": S += ((Int32)o).ToString(); return;
					case "System.Int64": S += ((Int64)o).ToString(); return;
					// Numbers always take a dot, whatever the culture.
					case "System.Single": S += ((Single)o).ToString(System.Globalization.CultureInfo.InvariantCulture); return;
					case "System.Double": S += ((Double)o).ToString(System.Globalization.CultureInfo.InvariantCulture); return;

					// Byte arrays become one base64 string instead of a number array. FromJson
					// reverses this for quoted strings.
					case "System.Byte[]": S += "\"" + ((byte[])o).ToBase64() + "\""; return;

					default:
						Type EnumerableItemType;
						// A null item type from ItemType means the value is not handled as a
						// collection and is written member by member.
						if ((EnumerableItemType = Serialize.ByMember.ItemType(type)) == null) {
							Serialize.MemberWithMemberInfo[] MemberInfo = Serialize.ByMember.SerializeMemberInfo(type).arr;
							// Value tuples are written as arrays of their items without member
							// names, e.g. (1, "a") becomes [1,"a"].
							if (type.FullName.StartsWith("System.ValueTuple`")) {
								bool b = false;
								bool singleLine = false;
								// When pretty printing, a tuple with any member of a complex
								// declared type (TypeCode.Object but not object itself) is spread
								// over lines. Otherwise it stays on one line with a space after
								// each comma, as [1, 2].
								if(indent != 0) {
									foreach(var item in MemberInfo)
										if(Type.GetTypeCode(item.Type) == TypeCode.Object
											&& item.Type != typeof(object)) { b = true; break; }
									if (!b) singleLine = true;
								}
								S += "[" + (b ? IndentToJson(indent) : "");

								bool first = true;
								foreach (var item in MemberInfo) {
									if (first) first = false; else S += "," + (b ? IndentToJson(indent) : (singleLine ? " " : ""));
									item.Get(o).ToJson(item.Type, ref S, b ? indent + 1 : indent);
								}

								S += (b ? IndentToJson(indent - 1) : "") + "]";

							} else {
								// Objects use member names as keys and follow the same rule as
								// ToJsonDictionary: a single member stays inline.
								bool b = indent != 0 && MemberInfo.Length > 1;
								S += "{" + (b ? IndentToJson(indent) : "");

								bool first = true;
								foreach (var item in MemberInfo) {
									if (first) first = false; else S += "," + (b ? IndentToJson(indent) : "");
									S += item.Name.StringToJson() + (b ? ": " : ":");
									item.Get(o).ToJson(item.Type, ref S, b ? indent + 1 : indent);
								}

								S += (b ? IndentToJson(indent - 1) : "") + "}";
							}

						} else {
							IEnumerable Collection = o as IEnumerable;
							// A type reported as having an item type, but whose value is not
							// IEnumerable, is written as null.
							if (Collection == null) S += "null";

							else if (EnumerableItemType.IsGenericType && EnumerableItemType.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)) {
								// Key-value collections such as dictionaries become JSON objects.
								Type t1, t2;
								try {
									t1 = EnumerableItemType.GetGenericArguments()[0];
									t2 = EnumerableItemType.GetGenericArguments()[1];
								} catch(Exception) {
									throw new Exception("zaldarel ToJson:Please specify item type:" + type);
								}

								// The private fields key and value of KeyValuePair are read by
								// reflection, and their formatting types come from
								// Reflection.DeclaringType.
								FieldInfo KeyField = EnumerableItemType.GetField("key", BindingFlags.NonPublic | BindingFlags.Instance);
								FieldInfo ValueField = EnumerableItemType.GetField("value", BindingFlags.NonPublic | BindingFlags.Instance);

								// Lines break only when pretty printing and there are at least two
								// pairs; counting stops at the second item.
								bool b = false;
								if (indent != 0) {
									int ii = 0;
									foreach (var item in Collection)
										if (++ii > 1) { b = true; break; }
								}

								S += "{" + (b ? IndentToJson(indent) : "");

								bool first = true;
								foreach (var item in Collection) {
									if (first) first = false; else S += "," + (b ? IndentToJson(indent) : "");
									// Each key is first rendered into its own buffer. JSON keys
									// must be strings, so a key whose text does not already start
									// with a quote gets quoted, e.g. the int key 5 becomes "5",
									// while a string key keeps its own quotes.
									string k = "";
									KeyField.GetValue(item).ToJson(Reflection.DeclaringType(KeyField), ref k, b ? indent + 1 : indent);
									if (k.Length == 0 || k[0] != '"') k = k.StringToJson();
									S += k + (b ? ": " : ":");
									ValueField.GetValue(item).ToJson(Reflection.DeclaringType(ValueField), ref S, b ? indent + 1 : indent);
								}

								S += (b ? IndentToJson(indent - 1) : "") + "}";

							} else {
								// Other enumerables become arrays. Lines break only when pretty
								// printing, some item has a complex runtime type (found by
								// scanning up to the first one) and there are at least two items.
								// Otherwise a pretty-printed array looks like [1, 2, 3].
								bool b = false;
								bool singleLine = false;
								if (indent != 0) {
									foreach (var item in Collection) {
										// A null item is written as null and needs no layout.
										Type ItemType = item?.GetType() ?? typeof(object);
										if (Type.GetTypeCode(ItemType) == TypeCode.Object && ItemType != typeof(object)) {
											int ii = 0;
											foreach (var item2 in Collection) if (++ii > 1) { b = true; break; }
											break;
										}
									}
									if (!b) singleLine = true;
								}
								S += "[" + (b ? IndentToJson(indent) : "");

								bool first = true;
								foreach (var item in Collection) {
									if (first) first = false; else S += "," + (b ? IndentToJson(indent) : (singleLine ? " " : ""));
									// Each item is written with the declared item type, which is
									// swapped for its runtime type when the item type is object.
									item.ToJson(EnumerableItemType, ref S, b ? indent + 1 : indent);
								}

								S += (b ? IndentToJson(indent - 1) : "") + "]";
							}
						}
						break;
				}
			}
		}
		/// <summary>
		/// Public entry point. intend turns on pretty printing starting at indent 1; indent 0 keeps
		/// everything compact, because every layout flag requires a nonzero indent. A given type
		/// replaces the runtime type in choosing the format.
		/// </summary>
		public static string ToJson(this object o, bool intend = false, Type type = null) {
			string s = "";
			o.ToJson(type ?? o.GetType(), ref s, intend ? 1 : 0);
			return s;
		}




		[Serializable]
		public class o0IllegalDataException : Exception {
			public o0IllegalDataException() { }
			public o0IllegalDataException(string message) : base(message) { }
			public o0IllegalDataException(string message, Exception inner) : base(message, inner) { }
		}



		/// <summary>
		/// Moves seek past a bare token such as 123 or true. The first character is always
		/// consumed, and the scan then stops, without consuming, at whitespace, at any of : , ] } )
		/// or at the end of the text.
		/// </summary>
		private static void NullFromJsonObject(this string s, ref int seek) {
			for (++seek; seek < s.Length; seek++)
				switch (s[seek]) {
					case ' ': case '\t': case '\r': case '\n': case '\f': return;
					case ':': case ',': case ']': case '}': case ')': return;
				}
		}
		/// <summary>
		/// Returns the bare token from its start to the stop position, cut with Sub, and leaves
		/// seek on the delimiter that ended it.
		/// </summary>
		private static string StringFromJsonObject(this string s, ref int seek) {
			int s1 = seek;
			s.NullFromJsonObject(ref seek);
			if (s1 >= seek) return "";
			return s.Sub(s1, seek);
		}

		/// <summary>
		/// Moves seek past a quoted string, from its opening quote to just after the closing quote.
		/// </summary>
		private static void NullFromJsonString(this string s, ref int seek) {
			for (++seek; seek < s.Length; seek++)
				if (s[seek] == '"') {
					// Counts the backslashes before a quote by walking back. seek - s1 is that
					// count plus one: for \" it is 2, an even number, so the quote is escaped and
					// the scan goes on; for \\" it is 3, so the quote closes the string.
					int s1 = seek;
					while (s[--s1] == '\\') ;
					if ((seek - s1) % 2 == 0) continue;
					seek++; break;
				}
		}
		/// <summary>
		/// Decodes a quoted string starting at its opening quote and leaves seek after the closing
		/// quote.
		/// </summary>
		private static string StringFromJsonString(this string s, ref int seek) {
			string r = "";
			for (++seek; seek < s.Length; seek++) {
				switch (s[seek]) {
					case '\\':
						if (++seek >= s.Length) return r;
						switch (s[seek]) {
							case 't': r += '\t'; break;
							case 'r': r += '\r'; break;
							case 'n': r += '\n'; break;
							case 'f': r += '\f'; break;
							case 'b': r += '\b'; break;
							case 'u': r += (char)Convert.ToInt32(s.Substring(seek + 1, 4), 16); seek += 4; break;
							// Any other escaped character is taken literally, which covers the
							// escaped quote, backslash and slash.
							default: r += s[seek]; break;
						}
						break;
					// The closing quote is consumed. Text without one returns what was read up to
					// the end.
					case '"': seek++; return r;
					default: r += s[seek]; break;
				}
			}
			return r;

		}
		/// <summary>
		/// Skips a whole collection starting at its opener.
		/// </summary>
		private static void NullFromJsonCollection(this string S, ref int seek) {
			seek++;
			S.SkipJsonSpace(ref seek);
			switch (S[seek]) {
				// For an empty collection, the closer that follows the opener (after any
				// whitespace) is consumed.
				case ')': case ']': case '}': seek++; break;
				default:
					object o = null;
					// Elements are parsed with no type, which only skips them and recurses into
					// nested collections.
					S.FromJson(ref seek, ref o, null);
					// Between elements, : and , both start another element, and any other
					// character, such as whitespace, is passed over. The first closer of any kind
					// ends the collection and is consumed.
					while (seek < S.Length) {
						switch (S[seek++]) {
							case ':': case ',': { o = null; S.FromJson(ref seek, ref o, null); continue; }
							case ')': case ']': case '}': return;
							default: continue;
						}
					}
					break;
			}
		}
		private static void SkipJsonSpace(this string S, ref int seek) {
			while (seek < S.Length)
				switch (S[seek]) {
					case ' ': case '\t': case '\r': case '\n': case '\f': seek++; break;
					default: return;
				}
		}
		/// <summary>
		/// Reads a bracketed list. For each element it calls get1 for a starting value (null when
		/// get1 is null), then type1 for the target type, then set1 with the result. Callers that
		/// track the element index rely on set1 coming last. Since : also counts as a separator, an
		/// object read here becomes a flat list of alternating keys and values.
		/// </summary>
		private static void ArrayFromJsonCollection(this string S, ref int seek, Func<Type> type1, Func<object> get1, Action<object> set1) {
			seek++;
			S.SkipJsonSpace(ref seek);
			switch (S[seek]) {
				case ')': case ']': case '}': seek++; break;
				default: {
					object a = get1?.Invoke();
					S.FromJson(ref seek, ref a, type1());
					set1(a);
					while (seek < S.Length) {
						switch (S[seek++]) {
							case ':': case ',': {
								a = get1?.Invoke();
								S.FromJson(ref seek, ref a, type1());
								set1(a);
								continue;
							}
							case ')': case ']': case '}': return;
							default: continue;
						}
					}
					break;
				}
			}
		}
		/// <summary>
		/// Works like ArrayFromJsonCollection, except that an element after the opener or a comma
		/// is a key passed to set1, and one after a colon is a value passed to set2. Callers pair
		/// keys with values through state captured in their callbacks.
		/// </summary>
		private static void DictionaryFromJsonCollection(this string S, ref int seek, Func<Type> type1, Func<object> get1, Action<object> set1, Func<Type> type2, Func<object> get2, Action<object> set2) {
			seek++;
			S.SkipJsonSpace(ref seek);
			switch (S[seek]) {
				case ')': case ']': case '}': seek++; break;
				default:
					object k = get1?.Invoke();
					var t = type1();
					// String-like keys are parsed directly. Other key types are read as a string,
					// and that string is parsed again as JSON, so the key "5" with an int key type
					// yields 5.
					if (t == typeof(string) || t == typeof(char) || t == typeof(Type) || t == typeof(Type).GetType())
						S.FromJson(ref seek, ref k, t);
					else {
						S.FromJson(ref seek, ref k, typeof(string));
						k = ((string)k).FromJson(t);
					}
					set1(k);
					while (seek < S.Length) {
						switch (S[seek++]) {
							case ',': {
								k = get1?.Invoke();
								t = type1();
								if (t == typeof(string) || t == typeof(char) || t == typeof(Type) || t == typeof(Type).GetType())
									S.FromJson(ref seek, ref k, t);
								else {
									S.FromJson(ref seek, ref k, typeof(string));
									k = ((string)k).FromJson(t);
								}
								set1(k);
								continue;
							}
							case ':': {
								k = get2?.Invoke();
								S.FromJson(ref seek, ref k, type2());
								set2(k);
								continue;
							}
							case ')': case ']': case '}': return;
							default: continue;
						}
					}
					break;
			}
		}
		/// <summary>
		/// Skips one value of any kind, picking the skipper from its first character.
		/// </summary>
		private static void NullFromJson(this string S, ref int seek) {
			switch (S[seek]) {
				case '{':
				case '[':
				case '(': S.NullFromJsonCollection(ref seek); break;
				case '"': S.NullFromJsonString(ref seek); break;
				default: S.NullFromJsonObject(ref seek); break;
			}
		}
		/// <summary>
		/// Parses one value at seek into o and leaves seek just after it. The target type is type,
		/// or else the runtime type of the o passed in. With neither, the value is skipped and o
		/// becomes null.
		/// </summary>
		public static void FromJson(this string S, ref int seek, ref object o, Type type) {
			type = type ?? o?.GetType();
			S.SkipJsonSpace(ref seek);
			if (type == null) { S.NullFromJson(ref seek); o = null; }
			else if (type == typeof(object) || type == typeof(Serialize.Object)) {
				// For an object target, the value stays unparsed: its raw text, from seek to the
				// end of the skipped value, is wrapped in Serialize.Object with
				// SerializeType.Json.
				int s = seek;
				S.NullFromJson(ref seek);
				o = new Serialize.Object(SerializeType.Json, S.Substring(s, seek - s));
			} else {
				// TypeReal keeps Nullable<T>, so empty or bad input falls back to
				// TypeReal.Default() of the nullable type, while type is unwrapped to T for
				// parsing.
				Type TypeReal = type;
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) type = type.GenericTypeArguments[0];
				// Single-value converters take precedence: the text is parsed as the substitute
				// type and handed to DeserializeSingleValue.
				if (Serialize.ByFunc.IsSerializableAsSingleValue(type)) {
					Type t = Serialize.ByFunc.SerializeInfoSingleValue(type);
					object v = null;
					S.FromJson(ref seek, ref v, t);
					Serialize.ByFunc.DeserializeSingleValue(type, ref o, v);
					return;
				}
				switch (S[seek]) {
					case '{':
					case '[':
					case '(':
						break;
					default:
						// A scalar given for a ByFunc type is read as the value of its first
						// serialized member only.
						if (Serialize.ByFunc.IsSerializable(type)) {
							var SerializeInfo = Serialize.ByFunc.SerializeInfo(type);
							var (tName, tType) = SerializeInfo[0];
							object v = null;
							S.FromJson(ref seek, ref v, tType);
							var dic = new Dictionary<string, object>() { { tName, v } };
							Serialize.ByFunc.Deserialize(type, ref o, dic);
							return;
						}
						break;
				}
				string s;
				switch (S[seek]) {
					case '"':
					// An empty quoted string gives TypeReal.Default() for every target type.
					if ((s = S.StringFromJsonString(ref seek)).Length == 0) { o = TypeReal.Default(); return; }
						switch (Type.GetTypeCode(type)) {
							case TypeCode.Char:
								// For a char target, a quoted true or false becomes the character
								// 1 or 0; any other string gives its first character.
								if (s.Length == 4 && s.ToLower() == "true") { o = '1'; return; } if (s.Length == 5 && s.ToLower() == "false") { o = '0'; return; }
								o = s[0]; return;
							case TypeCode.String: o = s; return;
							default:
								// Enums accept what Enum.Parse accepts, such as names. On failure,
								// the underlying type is used from here on.
								if (type.BaseType == typeof(Enum)) { try { o = Enum.Parse(type, s); return; } catch (Exception) { type = Enum.GetUnderlyingType(type); } }
								Type EnumerableItemType;
								// A quoted string read into a collection: char collections take
								// the text, byte collections take the base64-decoded bytes, and
								// others convert each character with Convert.ChangeType, e.g. "12"
								// into int[] gives 49 and 50. Any failed conversion gives
								// TypeReal.Default().
								if ((EnumerableItemType = Serialize.ByMember.ItemType(type)) != null) {
									switch (Type.GetTypeCode(EnumerableItemType)) {

										case TypeCode.Char:
											if (type == typeof(char[])) {
												o = s.ToCharArray(); return;
											}
											o = Activator.CreateInstance(type, new object[] { s }); return;

										case TypeCode.Byte:
											if (type == typeof(byte[])) {
												o = s.FromBase64(); return;
											}
											o = Activator.CreateInstance(type, new object[] { s.FromBase64() }); return;

											default:
												IList list1 = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { EnumerableItemType }));
												foreach(char chr in s) {
													try {
														list1.Add(Convert.ChangeType(chr, EnumerableItemType));
													} catch(Exception) {
														o = TypeReal.Default();
														return;
													}
												}

												// A type whose full name is the item type's name
												// plus [] is built as an array. Any other collection
												// type is built by a constructor taking the list.
												if ((EnumerableItemType.FullName + "[]") == type.FullName) {
													Array ArrayValue = Array.CreateInstance(EnumerableItemType, list1.Count);
													list1.CopyTo(ArrayValue, 0);
													o = ArrayValue; return;
												}
												o = Activator.CreateInstance(type, new object[] { list1 }); return;
										}

									} else if (type.FullName.StartsWith("System.ValueTuple`")) {

										// For a quoted value tuple, member i is set to character i
										// of the string, and no constructor runs.
										o = FormatterServices.GetUninitializedObject(type);
										var MemberInfo = Serialize.ByMember.SerializeMemberInfo(type).arr;
										foreach (int ii in MemberInfo.Index())
											MemberInfo[ii].Set(o, s[ii]);
										return;
									}
									break;
								} break;
					default:
						// Bare tokens such as numbers, true, false, null or names; an empty token
						// gives TypeReal.Default(). The text is otherwise parsed further down by
						// the unwrapped type.
						if ((s = S.StringFromJsonObject(ref seek)).Length == 0) { o = TypeReal.Default(); return; }
						// A bare null is no string.
						if (type == typeof(string) && s.ToLower() == "null") { o = null; return; }
						break;
					case '[':
					case '(':
					case '{':
						// Dictionary-serializable types are collected as a list of name and value
						// pairs and passed to its Deserialize.
						if (Serialize.ByDictionary.IsSerializable(type)) {
							var dic = new List<(string, object)>();
							{
								// Array form: each element is read as a (string, object) pair,
								// which is itself a two-item array such as ["name",value].
								void f0(ref int sk) { S.ArrayFromJsonCollection(ref sk,
									() => typeof((string, object)),
									null,
									io => { var (sn, so) = ((string, object))io; dic.Add((sn, so)); });
								}
								// Object form: k holds the last key so that the following value is
								// added under it. Values are typed object and so stay raw as
								// Serialize.Object.
								void f1(ref int sk) {
									string k = null;
									S.DictionaryFromJsonCollection(ref sk,
										() => typeof(string),
										null,
										io => { k = (string)io; },
										() => typeof(object),
										null,
										io => { dic.Add((k, io)); });
								}
								switch (S[seek]) {
									case '(': case '[': f0(ref seek); break;
									case '{': f1(ref seek); break;
									default: o = TypeReal.Default(); return;
								}
							}

							((ICustomSerializeAsStringDictionary)Serialize.ByDictionary).Deserialize(type, ref o, dic);
							return;

						} else if (Serialize.ByFunc.IsSerializable(type)) {
							var SerializeInfo = Serialize.ByFunc.SerializeInfo(type);
							var dic = new Dictionary<string, object>();
							{
								// Array form is positional. dic.Count picks the member, and type1
								// runs before set1 adds to dic, so both see the same index:
								// [3,"x"] fills member 0 with 3 and then member 1 with "x".
								void f0(ref int sk) { S.ArrayFromJsonCollection(ref sk,
									() => SerializeInfo[dic.Count % SerializeInfo.Length].Item2,
									null,
									io => dic.Add(SerializeInfo[dic.Count % SerializeInfo.Length].Item1, io));
								}
								// Object form matches keys to member names. Values under unknown
								// names are read as object and so stay raw.
								void f1(ref int sk) {
									var SerializeInfoDic = new Dictionary<string, Type>();
									foreach (var (an, at) in SerializeInfo) SerializeInfoDic.Add(an, at);

									string k = null;
									S.DictionaryFromJsonCollection(ref sk,
										() => typeof(string),
										null,
										io => { k = (string)io; },
										() => SerializeInfoDic.ContainsKey(k) ? SerializeInfoDic[k] : typeof(object),
										null,
										io => { dic.Add(k, io); });
								}
								switch (S[seek]) {
									case '(': case '[': f0(ref seek); break;
									case '{': f1(ref seek); break;
									default: o = TypeReal.Default(); return;
								}
							}

							Serialize.ByFunc.Deserialize(type, ref o, dic);
							return;

						} else {
							Type EnumerableItemType;
							if ((EnumerableItemType = Serialize.ByMember.ItemType(type)) == null) {
								var (MemberInfo, MemberInfoDic) = Serialize.ByMember.SerializeMemberInfo(type);
								// When o is null, a new object is made without running a
								// constructor, and members are parsed fresh. When o is given, each
								// member's current value is passed as the starting value, so
								// nested objects are filled in place.
								bool canReuse = o == null;
								if (o == null) o = FormatterServices.GetUninitializedObject(type);
								// oo copies the reference because lambdas cannot capture the ref
								// parameter o. For a struct, o holds the box that the setters
								// change.
								object oo = o;

								// Array form assigns members by position, wrapping with modulo.
								// type1 and get1 only read i, and set1 advances it, so all three
								// refer to the same member for each element.
								if (S[seek] != '{') {
									int i = 0;
									S.ArrayFromJsonCollection(ref seek,
										() => MemberInfo[i % MemberInfo.Length].Type,
										canReuse ? null : new Func<object>(() => MemberInfo[i % MemberInfo.Length].Get(oo)),
										io => MemberInfo[i++ % MemberInfo.Length].Set(oo, io));

								} else {
									// Object form: the key callback selects the member by name, or
									// none. A value under an unknown name is read as object and
									// dropped by the null-conditional Set.
									Serialize.MemberWithMemberInfo? memberInfo = null;
									S.DictionaryFromJsonCollection(ref seek,
										() => typeof(string),
										null,
										io => { if (MemberInfoDic.ContainsKey((string)io)) memberInfo = MemberInfoDic[(string)io]; else memberInfo = null; },
										() => memberInfo?.Type ?? typeof(object),
										canReuse ? null : new Func<object>(() => memberInfo?.Get(oo)),
										io => memberInfo?.Set(oo, io));
								}
								return;
							}
							// A string target given a list is built from its items read as chars,
							// e.g. ["a","b"] gives ab.
							switch (Type.GetTypeCode(type)) {
								case TypeCode.String: {
									s = "";
									S.ArrayFromJsonCollection(ref seek,
										() => typeof(char),
										null,
										io => s += ((char)io).ToString());
									o = s;
									return;
								}
							}
							IList EnumerableItemList = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { EnumerableItemType }));
							// An object read into a collection of KeyValuePair: each key waits in
							// Key until its value arrives. Then a pair is made without a
							// constructor, and its first two members are set to the key and the
							// value.
							if (S[seek] == '{' && EnumerableItemType.IsGenericType && EnumerableItemType.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)) {
								try {
									Type t1 = EnumerableItemType.GetGenericArguments()[0];
									Type t2 = EnumerableItemType.GetGenericArguments()[1];
								} catch(Exception) {
									throw new Exception("zaldarel ToJson:Please specify item type:" + type);
								}

								FieldInfo KeyField = EnumerableItemType.GetField("key", BindingFlags.NonPublic | BindingFlags.Instance);
								FieldInfo ValueField = EnumerableItemType.GetField("value", BindingFlags.NonPublic | BindingFlags.Instance);
								object Key = null;
								S.DictionaryFromJsonCollection(ref seek,
									() => Reflection.DeclaringType(KeyField),
									null,
									io => Key = io,
									() => Reflection.DeclaringType(ValueField),
									null,
									io => {
										object a = FormatterServices.GetUninitializedObject(EnumerableItemType);
										var MemberInfo = Serialize.ByMember.SerializeMemberInfo(EnumerableItemType).arr;
										MemberInfo[0].Set(a, Key);
										MemberInfo[1].Set(a, io);
										EnumerableItemList.Add(a);
									});

							} else S.ArrayFromJsonCollection(ref seek,
									() => EnumerableItemType,
									null,
									io => EnumerableItemList.Add(io));

							// As above, an array type gets an array of the parsed items; any other
							// collection type gets them through its constructor.
							if ((EnumerableItemType.FullName + "[]") == type.FullName) {
								o = Array.CreateInstance(EnumerableItemType, EnumerableItemList.Count);
								EnumerableItemList.CopyTo((Array)o, 0);
								return;
							}
							o = Activator.CreateInstance(type, new object[] { EnumerableItemList });
						}
						return;
				}
				// Scalars from a quoted string or a bare token end up here. A Type target resolves
				// its name through ToType.
				if (type == typeof(Type) || type == typeof(Type).GetType()) {
					o = s.ToType();
				} else
					switch (Type.GetTypeCode(type)) {
						case TypeCode.Char:
							if (s.Length == 4 && s.ToLower() == "true") { o = '1'; return; } if (s.Length == 5 && s.ToLower() == "false") { o = '0'; return; }
							// Numeric text is a character code, e.g. 65 gives A. Values beyond
							// long are retried as UInt64, and non-numeric text gives its first
							// character.
							try { o = (char)long.Parse(s); }
							catch (OverflowException) { if (UInt64.TryParse(s, out UInt64 r)) { o = (char)r; return; } o = s[0]; }
							catch(Exception) { o = s[0]; }
							return;
						case TypeCode.String: o = s; return;
						case TypeCode.Boolean:
							// true and false match in any case, and a number equal to 1 also
							// counts as true. 0 and anything else fall back to TypeReal.Default().
							if (s.Length == 4 && s.ToLower() == "true") { o = true; return; }
							if (s.Length == 5 && s.ToLower() == "false") { o = false; return; }
							if (Double.TryParse(s, out double d)) { if (d == 1) { o = true; return; } }
							o = TypeReal.Default(); return;
						case TypeCode.Single:
						case TypeCode.Double:
							// Uses the invariant culture, matching the dot that ToJson writes.
							try { o = Convert.ChangeType(s, type, System.Globalization.CultureInfo.InvariantCulture); }
							catch (Exception) { o = TypeReal.Default(); } return;
						case TypeCode.Byte:
							// Integer targets accept true as 1. Other text is parsed as long and
							// cast to the target, and values past long.MaxValue are retried as
							// UInt64. false or non-numeric text gives TypeReal.Default(). The
							// cases below follow the same pattern.
							if (s.Length == 4 && s.ToLower() == "true") { o = Convert.ChangeType(1, type); return; }
							try { o = (byte)long.Parse(s); }
							catch (OverflowException) { if (UInt64.TryParse(s, out UInt64 r)) { o = (byte)r; return; } o = TypeReal.Default(); }
							catch (Exception) { o = TypeReal.Default(); }
							return;
						case TypeCode.Int16:
							if (s.Length == 4 && s.ToLower() == "true") { o = Convert.ChangeType(1, type); return; }
							try { o = (short)long.Parse(s); }
							catch (OverflowException) { if (UInt64.TryParse(s, out UInt64 r)) { o = (short)r; return; } o = TypeReal.Default(); }
							catch (Exception) { o = TypeReal.Default(); }
							return;
						case TypeCode.Int32:
							if (s.Length == 4 && s.ToLower() == "true") { o = Convert.ChangeType(1, type); return; }
							try { o = (int)long.Parse(s); }
							catch(OverflowException) { if (UInt64.TryParse(s, out UInt64 r)) { o = (int)r; return; } o = TypeReal.Default(); }
							catch (Exception) { o = TypeReal.Default(); }
							return;
						case TypeCode.Int64:
							if (s.Length == 4 && s.ToLower() == "true") { o = Convert.ChangeType(1, type); return; }
							try { o = long.Parse(s); }
							catch (OverflowException) { if (UInt64.TryParse(s, out UInt64 r)) { o = (long)r; return; } o = TypeReal.Default(); }
							catch (Exception) { o = TypeReal.Default(); }
							return;
						case TypeCode.UInt16:
							if (s.Length == 4 && s.ToLower() == "true") { o = Convert.ChangeType(1, type); return; }
							try { o = (UInt16)long.Parse(s); }
							catch (OverflowException) { if (UInt64.TryParse(s, out UInt64 r)) { o = (UInt16)r; return; } o = TypeReal.Default(); }
							catch (Exception) { o = TypeReal.Default(); }
							return;
						case TypeCode.UInt32:
							if (s.Length == 4 && s.ToLower() == "true") { o = Convert.ChangeType(1, type); return; }
							try { o = (UInt32)long.Parse(s); }
							catch (OverflowException) { if (UInt64.TryParse(s, out UInt64 r)) { o = (UInt32)r; return; } o = TypeReal.Default(); }
							catch (Exception) { o = TypeReal.Default(); }
							return;
						case TypeCode.UInt64:
							// For UInt64, text above long.MaxValue, such as 18446744073709551615,
							// overflows long.Parse and is then taken from UInt64.TryParse
							// unchanged.
							if (s.Length == 4 && s.ToLower() == "true") { o = Convert.ChangeType(1, type); return; }
							try { o = (UInt64)long.Parse(s); }
							catch (OverflowException) { if (UInt64.TryParse(s, out UInt64 r)) { o = r; return; } o = TypeReal.Default(); }
							catch (Exception) { o = TypeReal.Default(); }
							return;
						// Other type codes, such as Decimal or DateTime, get TypeReal.Default()
						// unless a converter handled them earlier.
						default: o = TypeReal.Default(); return;
					}
			}
		}
		/// <summary>
		/// Parses from the start of S into o. A null type falls back to the runtime type of o.
		/// </summary>
		public static void FromJson(this string S, Type type, ref object o) {
			int i = 0;
			S.FromJson(ref i, ref o, type);
		}
		public static object FromJson(this string S, Type type) { object r = null; S.FromJson(type, ref r); return r; }
		/// <summary>
		/// The current value of o is passed in, so member-wise objects can be filled in place.
		/// </summary>
		public static void FromJson<T>(this string S, ref T o) { object o1 = o; S.FromJson(typeof(T), ref o1); o = (T) o1; }
		public static T FromJson<T>(this string S) { return (T) S.FromJson(typeof(T)); }
	}
}
