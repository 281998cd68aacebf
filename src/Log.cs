namespace zaldarel
{
    using System;
    using System.Diagnostics;

    using static global::zaldarel.SQL;
    using System.Runtime.CompilerServices;

    internal static class o0config { public static bool FrameClient; }
    public class Log
    {
        public static Table<Log> SQLLog { get; set; }
        [PrimaryKey]
        public long Timestamp { get; protected set; } = 0;
        public string log { get; protected set; } = null;
        public Log() { }
        public Log(long Timestamp, string Log)
        {
            this.Timestamp = Timestamp;
            this.log = Log;
        }
        static Log()
        {
            Write("Log:Start");
        }
        public static void Write<T>(T log)
        {
#if ModifyLitClient
#else
            if (o0config.FrameClient)
                return;
#endif
            Write(Json.ToJson(log));
        }
        public static void Write(string log)
        {
#if ModifyLitClient
#else
            if (o0config.FrameClient)
                return;
#endif
            if (SQLLog == null) return;
            lock (SQLLog)
            {
#if !NET462
                System.Diagnostics.Debug.Write("o0Log:");
#endif
                try
                {
                    SQLLog.Insert(new Log(zaldarel.ToTimestampMilliseconds(DateTime.UtcNow), log)).Execute();
                    if (SQLLog.ExecuteCount > 101000)
                        SQLLog.Delete.MoreThan($"Timestamp", 100000).Execute();
                    System.Diagnostics.Debug.WriteLine(log);
                }
                catch(Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e);
                }
            }


        }
    }
}
