/*
 * Caches one conversion delegate per type pair: the first To call resolves it, stores it in To,
 * then converts, so later calls skip the search.
 */
using System;

namespace zaldarel {
	
	public static class Cast<T, ToT> {
		public static Func<T, ToT> To;
		
		static Cast()
		{
			To = (a) => {
				if (typeof(T) == typeof(ToT)) {
					To = (x) => (ToT)(object)x;
					return To(a);
				}
				
				// Rules are tried in CastRule's order, and the first non-null delegate is kept.
				foreach (var i in global::zaldarel.Cast.CastRule(typeof(ToT))) {
					if ((To = i.MakeDelagate<T, ToT>()) != null) return To(a);
				}
				
				// A miss is stored too, so later calls throw without searching again.
				To = (_) => throw new Exception($"zaldarel To Convert Method Not Found: {typeof(T).FullName} To {typeof(ToT).FullName}");
				return To(a);
			};
			global::zaldarel.Cast.Init();
		}
		
		private static object UnsafeTo(object o) => To((T)o);
		
		private static Func<T, ToT> ToDelagate(System.Reflection.MemberTypes memberType, bool Static = false, string MemberName = null, Func<string, bool> NameFilter = null, bool SpecialNameCheck = false)
			=> global::zaldarel.Expression.Expression.MakeDelagate<Func<T, ToT>>(memberType, Static, MemberName, NameFilter, SpecialNameCheck, null);
	}
}
