using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
namespace zaldarel
{
    public static class IO
    {
        ///<summary>将图片保存到文件（文件类型视后缀名而定）</summary>
        public static void FileWriteImage(this string Path, SixLabors.ImageSharp.Image o) =>
            o.Save(Path);
        ///<summary>将图片保存到文件（文件类型视后缀名而定）</summary>
        public static void FileWriteImage<TPixel>(this string Path, SixLabors.ImageSharp.Image<TPixel> o) where TPixel : unmanaged, IPixel<TPixel> =>
            o.Save(Path);
        ///<summary>读取图片，默认将每个像素的RGBA量化为.NET类型Single</summary>
        public static SixLabors.ImageSharp.Image FileReadImage(this string Path) =>
            SixLabors.ImageSharp.Image.Load<RgbaVector>(Path);
        ///<summary>读取图片，将每个像素的RGBA转化为type参数类型</summary>
        public static SixLabors.ImageSharp.Image<TPixel> FileReadImage<TPixel>(this string Path) where TPixel : unmanaged, IPixel<TPixel> =>
            SixLabors.ImageSharp.Image.Load<TPixel>(Path);
        ///<summary>将字符串文本保存到文件</summary>
        public static void FileWriteString(this string Path, string o)
        {
            System.IO.File.WriteAllText(Path, o, Encoding.UTF8);
        }
        ///<summary>读取字符串文本</summary>
        public static string FileReadString(this string Path)
        {
            return System.IO.File.ReadAllText(Path);
        }
        ///<summary>读取字符串文本，如果不存在，则创建并保存默认字符串再返回默认字符串</summary>
        public static string FileReadString(this string Path, string Default)
        {
            if (!System.IO.File.Exists(Path))
            {
                FileWriteString(Path, Default);
                return Default;
            }
            else
                return System.IO.File.ReadAllText(Path);
        }
        ///<summary>读取字符串文本，如果不存在，则创建并保存默认字符串再返回默认字符串</summary>
        public static string FileReadString(this string Path, Func<string> Default)
        {
            if (!System.IO.File.Exists(Path))
            {
                var a = Default();
                FileWriteString(Path, a);
                return a;
            }
            else
                return System.IO.File.ReadAllText(Path);
        }
        ///<summary>将二进制数据保存到文件</summary>
        public static void FileWriteByte(this string Path, object o)
        {
            if (System.IO.File.Exists(Path))
                System.IO.File.Delete(Path);
            using (var fileStream = new FileStream(Path, FileMode.CreateNew, FileAccess.Write))
                o.ToByteStream(fileStream);
        }
        ///<summary>将Json保存到文件</summary>
        public static void FileWriteJson(this string Path, object o)
        {
            if (System.IO.File.Exists(Path))
                System.IO.File.Delete(Path);
            using (var fileStream = new FileStream(Path, FileMode.CreateNew, FileAccess.Write))
                o.ToJsonStream(fileStream, null, false);
        }
        ///<summary>读取二进制数据</summary>
        public static T FileReadByte<T>(this string Path)
        {
            using (var fileStream = new FileStream(Path, FileMode.Open, FileAccess.Read))
                return fileStream.FromByteStream<T>();
        }
        ///<summary>读取二进制数据，如果不存在，则创建并保存默认对象（将对象用FileWriteByte保存）再返回默认对象</summary>
        public static T FileReadByte<T>(this string Path, T Default)
        {
            if (!System.IO.File.Exists(Path))
            {
                FileWriteByte(Path, Default);
                return Default;
            }
            else
                return FileReadByte<T>(Path);
        }
        ///<summary>读取Json</summary>
        public static T FileReadJson<T>(this string Path)
        {
            using (var fileStream = new FileStream(Path, FileMode.Open, FileAccess.Read))
                return fileStream.FromJsonStream<T>();
        }
        ///<summary>读取Json，如果不存在，则创建并保存默认对象（将对象用FileWriteJson保存）再返回默认对象</summary>
        public static T FileReadJson<T>(this string Path, T Default)
        {
            if (!System.IO.File.Exists(Path))
            {
                FileWriteJson(Path, Default);
                return Default;
            }
            else
                return FileReadJson<T>(Path);
        }
        ///<summary>读取二进制数据，如果不存在，则通过委托创建默认对象，并保存（将对象用FileWriteByte保存）再返回默认对象</summary>
        public static T FileReadByte<T>(this string Path, Func<T> Default)
        {
            if (!System.IO.File.Exists(Path))
            {
                var a = Default();
                FileWriteByte(Path, a);
                return a;
            }
            else
                return FileReadByte<T>(Path);
        }
        ///<summary>读取Json，如果不存在，则通过委托创建默认对象，并保存（将对象用FileWriteJson保存）再返回默认对象</summary>
        public static T FileReadJson<T>(this string Path, Func<T> Default)
        {
            if (!System.IO.File.Exists(Path))
            {
                var a = Default();
                FileWriteJson(Path, a);
                return a;
            }
            else
                return FileReadJson<T>(Path);

        }
        ///<summary>将对象同时存为二进制和Json文件。FileLoadDouble加载，优先加载二进制文件</summary>
        public static void FileSaveDouble(this string Path, object o)
        {
            FileWriteByte(Path + ".bin", o);
            FileWriteJson(Path + ".json", o);
        }
        ///<summary>FileSaveDouble的对应读取方法。优先读取二进制文件，如果二进制文件不存在或者读取失败，尝试读取Json文件，并overwrite二进制文件</summary>
        public static T FileLoadDouble<T>(this string Path)
        {
            var li = Path + ".bin";
            try { return FileReadByte<T>(li); } catch (Exception) { }
            var js = Path + ".json";
            var a = FileReadJson<T>(js);
            FileWriteByte(li, a);
            return a;
        }
        ///<summary>FileSaveDouble的对应读取方法。优先读取二进制文件，如果二进制文件不存在或者读取失败，尝试读取Json文件，如果Json文件不存在则创建，最后均保存</summary>
        public static T FileLoadDouble<T>(this string Path, T Default)
        {
            var li = Path + ".bin";
            if (System.IO.File.Exists(li))
                try
                {
                    return FileReadByte<T>(li);
                }
                catch (Exception) { }
            var js = Path + ".json";
            if (System.IO.File.Exists(js))
            {
                var a = FileReadJson<T>(js);
                FileWriteByte(li, a);
                return a;
            }
            else
            {
                FileWriteByte(li, Default);
                FileWriteJson(js, Default);
                return Default;
            }

        }
        ///<summary>FileSaveDouble的对应读取方法。优先读取二进制文件，如果二进制文件不存在或者读取失败，尝试读取Json文件，如果Json文件不存在则创建，最后均保存</summary>
        public static T FileLoadDouble<T>(this string Path, Func<T> Default)
        {
            var li = Path + ".bin";
            if (System.IO.File.Exists(li))
                try
                {
                    return FileReadByte<T>(li);
                }
                catch (Exception) { }
            var js = Path + ".json";
            if (System.IO.File.Exists(js))
            {
                var a = FileReadJson<T>(js);
                FileWriteByte(li, a);
                return a;
            }
            else
            {
                var b = Default();
                FileWriteByte(li, b);
                FileWriteJson(js, b);
                return b;
            }

        }
        ///<summary>将字符串追加到文件后面</summary>
        public static void FileAppend(this string Path, string o)
        {
            System.IO.File.AppendAllText(Path, o, Encoding.UTF8);
        }
        ///<summary>将字符串追加到文件后面，换行</summary>
        public static void FileAppendLine(this string Path, string o)
        {
            System.IO.File.AppendAllText(Path, o + "\r\n", Encoding.UTF8);
        }
        ///<summary>将序列化转化为字符串，追加到文件后面</summary>
        public static void FileAppend(this string Path, object o)
        {
            System.IO.File.AppendAllText(Path, o?.ToJson(), Encoding.UTF8);
        }
        ///<summary>将序列化转化为字符串，追加到文件后面，换行</summary>
        public static void FileAppendLine(this string Path, object o)
        {
            System.IO.File.AppendAllText(Path, o?.ToJson() + "\r\n", Encoding.UTF8);
        }
        private static string ToCSV(string s)
        {
            if (s == null || s.Length == 0)
                return "\"\"";

            StringBuilder sb = new StringBuilder();
            bool b = s.Contains(',') || s.Contains('\n') || s.Contains('\r') || s.Contains("\"");
            if (b)
            {
                //如果带有双引号，它会先进性非转义<双引号转为两个双引号>
                if (s.Contains("\""))
                {
                    sb.Append("\"" + s.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    sb.Append("\"" + s + "\"");
                }
            }
            else
                sb.Append(s);
            return sb.ToString();
        }
        ///<summary>将对象按列表转成CSV表格文本存入文档</summary>
        public static void WriteCsv<
#if net7
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)]
#endif
        T>(string path, IEnumerable<T> objects)
        {
            //通过反射获得字段名称，生成文件的第一行
            String csv = "";
            var fieldInfos = typeof(T).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var fieldInfo in fieldInfos)
            {
                csv += fieldInfo.DeclaringName() + ",";
            }
            csv += "\n";
            foreach (var vp in objects)
            {
                foreach (var fieldInfo in fieldInfos)
                {
                    var value = fieldInfo.GetValue(vp);
                    csv += ToCSV(value?.ToString()) + ",";
                }
                csv += "\n";
            }
            System.IO.File.WriteAllText(path, csv, Encoding.UTF8);
        }

        private static void CopyStream(System.IO.Stream input, System.IO.Stream output)
        {
            int cacheSize = 2000;
            byte[] cache = new byte[cacheSize];
            int readSize;
            while ((readSize = input.Read(cache, 0, cacheSize)) > 0)
            {
                output.Write(cache, 0, readSize);
            }
            output.Flush();
        }
        ///<summary>以zlib方式解压数据</summary>
        public static byte[] JavascriptZlibInflate(byte[] str)
        {
            MemoryStream ret = new MemoryStream();
            var stream = new MemoryStream(str);
            var s = new System.IO.Compression.ZLibStream(stream, System.IO.Compression.CompressionMode.Decompress);
            try
            {
                CopyStream(s, ret);
            }
            finally
            {
                s.Close();
                ret.Close();
                stream.Close();
            }
            return ret.ToArray();
        }
        ///<summary>Http返回内容的推荐json格式</summary>
        public static string ReturnJson(int code, string msg = null, object data = null)
        {
            Dictionary<string, object> a = new();
            a.Add("code", code);
            if (msg != null) a.Add("msg", msg);
            if (data != null) a.Add("data", data);
            return Json.ToJson(a);
        }
        ///<summary>去除末尾斜杠/或反斜杠\后，返回文件目录。</summary>
        public static string PathToParentDirectory(this string Path)
        {
            if ("/\\".Contains(Path.LastOrDefault()))
                Path = Path.Remove(Path.Length - 1);
            var src = Path.LastIndexOfAny(new char[] { '/', '\\' });
            if (src == -1)
                return "";
            else return Path.Sub(0, src);
        }
        ///<summary>去除末尾斜杠/或反斜杠\和冒号后，返回文件或文件夹名字（含文件后缀名）。</summary>
        public static string PathToName(this string Path)
        {
            if ("/\\".Contains(Path.LastOrDefault()))
                Path = Path.Remove(Path.Length - 1);
            if (':' == Path.LastOrDefault())
                Path = Path.Remove(Path.Length - 1);
            var x = Path.LastIndexOfAny(new char[] { '/', '\\' });
            return Path.Sub(x + 1, -1);
        }
        ///<summary>返回文件的后缀名</summary>
        public static string PathToExtension(this string Path)
        {
            var x = PathToName(Path);
            var src = x.LastIndexOf('.');
            if (src == -1)
                return "";
            else return x.Sub(src + 1, -1);
        }

        private static void CopyDirectory(this string FromPath, string ToPath, bool overwrite)
        {
            System.IO.Directory.CreateDirectory(ToPath);
            foreach (string i in System.IO.Directory.GetFiles(FromPath))
                System.IO.File.Copy(i, ToPath + i.PathToName(), overwrite);
            foreach (string i in System.IO.Directory.GetDirectories(FromPath))
                CopyDirectory(i, ToPath + i.PathToName() + '/', overwrite);
        }
        ///<summary>复制文件或文件夹。如果文件或文件夹同名且在目标目录存在则覆盖或者忽略。可以使用不同的分隔符。</summary>
        public static void CopyPath(this string FromPath, string ToPath, bool overwrite)
        {
            if (System.IO.File.Exists(FromPath))
            {
                var m = PathToParentDirectory(ToPath);
                if (m != "" && !System.IO.Directory.Exists(m))
                    System.IO.Directory.CreateDirectory(m);
                System.IO.File.Copy(FromPath, ToPath, overwrite);
            }
            else if (System.IO.Directory.Exists(FromPath))
            {
                CopyDirectory(FromPath, ToPath + ("/\\".Contains(ToPath.Last()) ? "" : "/"), overwrite);
            }
        }
        ///<summary>不会报错，Path可以用不同分隔符。</summary>
        public static void DeletePath(this string Path)
        {
            try
            {
                if (System.IO.File.Exists(Path))
                    System.IO.File.Delete(Path);
                if (System.IO.Directory.Exists(Path))
                    System.IO.Directory.Delete(Path, true);
            }
            catch (Exception)
            {
            }
        }
        ///<summary>不会报错，路径可以用不同分隔符。</summary>
        public static void MovePath(this string FromPath, string ToPath)
        {
            try
            {
                if (System.IO.File.Exists(FromPath))
                    System.IO.File.Move(FromPath, ToPath);
                if (System.IO.Directory.Exists(FromPath))
                    System.IO.Directory.Move(FromPath, ToPath);
            }
            catch (Exception)
            {
            }
        }
        ///<summary>Path是否存在，可以用不同分隔符。</summary>
        public static bool ExistPath(this string Path)
        {
            return System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
        }
        ///<summary>文件名是否是windows允许的（斜杠/\冒号:逗号,星号*问号?双引号"左右尖括号<>竖线|)，不允许则返回false</summary>
#if net7
        [System.Runtime.Versioning.RequiresPreviewFeatures]
#endif
        public static bool IsValidFileName(this string s)
        {
            foreach (char i in new char[] { '/', '\\', ':', ',', '*', '?', '"', '<', '>', '|' })
                if (s.Contains(i))
                    return false;
            return true;
        }

        ///<summary>断点续传服务端：接收客户端分包发送的加密消息，交给回调处理后将回复分包返回</summary>
#if net7
        [System.Runtime.Versioning.RequiresPreviewFeatures]
#endif
        public class BreakPointServer
        {
            public RSAAES Rsaaes;
            private Func<IEnumerable<byte>, bool> AcceptClient;
            protected Func<IEnumerable<byte>, IEnumerable<byte>> OnReceive;
            protected SQL.Table<Message> SQLMessage;
            protected SQL.Table<Client> SQLClient;
            protected SQL.Table<Pack> SQLPack;
            protected Random Random;
            protected bool Disposed;
            protected long MessageMaxCount;
            protected long PackMaxCount;
            protected long PackMaxSize;
            protected long AESPlainPackSize;

            ///<summary>消息目前的分包计数，读取失败返回0</summary>
            public long PackCount(long ClientID, long MessageID)
            {
                try
                {
                    return SQLMessage.Select.Where(SQL.Param("ClientID").Equal(ClientID).And.Param("ID").Equal(MessageID)).ExecuteScalar<long>("PackCount", 0);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            public void SetPackCount(long ClientID, long MessageID, long PackCount)
            {
                SQLMessage.Update().Set("PackCount", PackCount).Where(SQL.Equal(new Message(ClientID, MessageID, 0, 0), null)).Execute();
            }
            public static long NewTimestamp => zaldarel.ToTimestampMilliseconds(DateTime.UtcNow);
            protected void UpdateTimestamp(long ClientID, long MessageID)
            {
                try
                {
                    var timestamp = NewTimestamp;
                    SQLClient.Update(new Client(ClientID, timestamp)).Execute();
                    SQLMessage.Update().Set("Timestamp", timestamp).Where(SQL.Equal(new Message(ClientID, MessageID, 0, 0), null).And.Param("PackCount").NotEqual(long.MaxValue)).Execute();
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.ToString());
                }
            }
            ///<summary>生成一个范围为1到Int64.MaxValue的随机编号（密码学随机数）</summary>
            private static long NewRandomID()
            {
                var bytes = new byte[8];
                long value;
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    do
                    {
                        rng.GetBytes(bytes);
                        value = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
                    }
                    while (value == 0);
                }
                return value;
            }
            private void DeleteMessage(long ClientID, long MessageID)
            {
                SQLPack.Delete.Where(SQL.Equal(new Pack(ClientID, MessageID, 0, null), null)).Execute();
                SQLMessage.Delete.Where(SQL.Equal(new Message(ClientID, MessageID, 0, 0), null)).Execute();
            }
            private void DeleteClient(long ClientID)
            {
                SQLMessage.Delete.Where(SQL.Param("ClientID").Equal(ClientID)).Execute();
                SQLPack.Delete.Where(SQL.Param("ClientID").Equal(ClientID)).Execute();
                SQLClient.Delete.Where(SQL.Param("ID").Equal(ClientID)).Execute();
            }
            ///<summary>只保留客户端最新的MessageMaxCount条消息</summary>
            private void TryDeleteMessage(long ClientID)
            {
                var messages = SQLMessage.Select.Where(SQL.Param("ClientID").Equal(ClientID)).OrderBy("Timestamp").Desc.Limit(int.MaxValue).Offset(MessageMaxCount).Execute("ID");
                foreach (var message in messages)
                    DeleteMessage(ClientID, message.ID);
            }
            public BreakPointServer(Func<IEnumerable<byte>, IEnumerable<byte>> OnReceive = null, Func<IEnumerable<byte>, bool> AcceptClient = null, long MessageMaxCount = 1, long PackMaxCount = 128, long PackMaxSize = 1048576, Crypto.RSA RSA = null, Crypto.AES DefaultAES = null, SQLite Sql = null, Random Random = null, int ClientTimeoutMilesecond = 60000, int ClientTimeoutKeepCount = 1, int MessageReceiveTimeoutMilesecond = 60000, int MessageProcessTimeoutMilesecond = 300000, int TimeoutCheckIntervalMilesecond = 30000)
            {
                Rsaaes = new RSAAES(RSA, DefaultAES);
                this.MessageMaxCount = MessageMaxCount;
                this.PackMaxCount = PackMaxCount;
                if (PackMaxSize < Rsaaes.RSA.CiphertextByteSize)
                    PackMaxSize = Rsaaes.RSA.CiphertextByteSize;
                this.PackMaxSize = PackMaxSize;
                AESPlainPackSize = PackMaxSize - PackMaxSize % Crypto.AES.BlockSize - 16;
                this.AcceptClient = AcceptClient ?? (a => true);
                this.OnReceive = OnReceive;
                SQLMessage = (Sql ?? new SQLiteInMemory()).GetTable<Message>();
                SQLClient = SQLMessage.SQL.GetTable<Client>();
                SQLPack = SQLMessage.SQL.GetTable<Pack>();
                this.Random = Random ?? new Random();
                Disposed = false;
                Task.Run(() =>
                {
                    while (!Disposed)
                    {
                        //删除超时的客户端，保留最新的ClientTimeoutKeepCount个
                        lock (this)
                        {
                            var timeout = NewTimestamp - ClientTimeoutMilesecond;
                            var clients = SQLClient.Select.OrderBy("Timestamp").Desc.Limit(int.MaxValue).Offset(ClientTimeoutKeepCount).Execute();
                            foreach (var client in clients)
                                if (client.Timestamp < timeout)
                                    DeleteClient(client.ID);
                        }
                        //删除接收超时的消息
                        lock (this)
                        {
                            var timeout = NewTimestamp - MessageReceiveTimeoutMilesecond;
                            var messages = SQLMessage.Select.Where(SQL.Param("Timestamp").LessThan(timeout).And.Param("PackCount").Between(1, long.MaxValue - 1)).Execute("ClientID", "ID");
                            foreach (var message in messages)
                                DeleteMessage(message.ClientID, message.ID);
                        }
                        //处理超时的消息返回空回复
                        lock (this)
                        {
                            var timeout = NewTimestamp - MessageProcessTimeoutMilesecond;
                            var messages = SQLMessage.Select.Where(SQL.Param("Timestamp").LessThan(timeout).And.Param("PackCount").Equal(long.MaxValue)).Execute("ClientID", "ID");
                            foreach (var message in messages)
                            {
                                SQLPack.Insert(new Pack(message.ClientID, message.ID, 0, (-message.ID).ToByte().Combine((-1L).ToByte()).ToArray())).Execute();
                                SetPackCount(message.ClientID, message.ID, -1);
                            }
                        }
                        System.Threading.Thread.Sleep(TimeoutCheckIntervalMilesecond);
                    }
                });
            }
            ///<summary>处理客户端传来的加密数据，返回加密后的回复，无需回复则返回null</summary>
            public IEnumerable<byte> Receive(IEnumerable<byte> Ciphertext)
            {
                try
                {
                    if (Ciphertext.Count() > PackMaxSize)
                        return null;
                    var (pack, aes) = Rsaaes.Decode(Ciphertext);
                    if (pack == null)
                        return null;
                    if (pack.ClientID == 0)
                        return aes.Encode(Rsaaes.RSA.PublicKeyBinary);
                    if (pack.ClientID < 0)
                    {
                        if (!AcceptClient(pack.Data))
                            return null;
                        long id;
                        lock (this)
                        {
                            do
                                id = NewRandomID();
                            while (SQLClient.Select.ExecuteContain(new Client(id, 0)));
                            SQLClient.Insert(new Client(id, NewTimestamp)).Execute();
                        }
                        return aes.Encode(id.ToByte().Combine(MessageMaxCount.ToByte()).Combine(PackMaxCount.ToByte()).Combine(PackMaxSize.ToByte()));
                    }
                    IEnumerable<byte> data = null;
                    lock (this)
                    {
                        if (!SQLClient.Select.ExecuteContain(new Client(pack.ClientID, 0)))
                            return aes.Encode(0L.ToByte());
                        if (pack.MessageID == 0)
                        {
                            DeleteClient(pack.ClientID);
                            return aes.Encode(0L.ToByte());
                        }
                        if (pack.MessageID > 0 && pack.ID == 0)
                        {
                            DeleteMessage(pack.ClientID, pack.MessageID);
                            return aes.Encode(pack.MessageID.ToByte().Combine((-1L).ToByte()));
                        }
                        UpdateTimestamp(pack.ClientID, Math.Abs(pack.MessageID));
                        long count = 0;
                        if (pack.MessageID < 0 || (count = PackCount(pack.ClientID, pack.MessageID)) < 0)
                        {
                            // A pull asks for its reply pack; a repeated request pack gets the first, which holds the count.
                            if (pack.MessageID > 0)
                                pack.ID = 0;
                            pack.MessageID = Math.Abs(pack.MessageID);
                            return aes.Encode(SQLPack.Select.Where(SQL.Equal(new Pack(pack.ClientID, pack.MessageID, 0, null), null).And.Param("ID").Equal(pack.ID)).ExecuteScalar<byte[]>("Data", null)
                                ?? SQLPack.Select.Where(SQL.Equal(new Pack(pack.ClientID, pack.MessageID, 0, null), null).And.Param("ID").Equal(0)).ExecuteScalar<byte[]>("Data", null));
                        }
                        if (count == long.MaxValue)
                            return null;
                        if (count == 0)
                        {
                            if (pack.ID > 0)
                                return aes.Encode(pack.MessageID.ToByte().Combine((-1L).ToByte()));
                            if (pack.ID == -1)
                            {
                                SQLMessage.Insert(new Message(pack.ClientID, pack.MessageID, long.MaxValue, NewTimestamp)).Execute();
                                TryDeleteMessage(pack.ClientID);
                                data = pack.Data;
                            }
                            else
                            {
                                SQLMessage.Insert(new Message(pack.ClientID, pack.MessageID, -pack.ID - 1, NewTimestamp)).Execute();
                                TryDeleteMessage(pack.ClientID);
                                pack.ID = 0;
                                SQLPack.Insert(pack).Execute();
                                return aes.Encode(pack.MessageID.ToByte().Combine(0L.ToByte()));
                            }
                        }
                        else
                        {
                            if (pack.ID < 0)
                                return aes.Encode(pack.MessageID.ToByte().Combine((-2L).ToByte()));
                            if (SQLPack.Select.ExecuteContain(new Pack(pack.ClientID, pack.MessageID, pack.ID, null)))
                                return aes.Encode(pack.MessageID.ToByte().Combine(pack.ID.ToByte()));
                            if (count > 1)
                            {
                                SQLPack.Insert(pack).Execute();
                                SetPackCount(pack.ClientID, pack.MessageID, count - 1);
                                return aes.Encode(pack.MessageID.ToByte().Combine(pack.ID.ToByte()));
                            }
                            SQLPack.Insert(pack).Execute();
                            SetPackCount(pack.ClientID, pack.MessageID, long.MaxValue);
                            var packs = SQLPack.Select.WhereEqual(new Pack(pack.ClientID, pack.MessageID, 0, null)).OrderBy("ID").Asc.Execute("Data");
                            foreach (var i in packs)
                                data = data.Combine(i.Data);
                            SQLPack.Delete.Where(SQL.Equal(new Pack(pack.ClientID, pack.MessageID, 0, null), null)).Execute();
                        }
                    }
                    if (data != null)
                    {
                        IEnumerable<byte> result = null;
                        try
                        {
                            result = OnReceive?.Invoke(data);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine(e.ToString());
                        }
                        if (result == null)
                            result = new byte[0];
                        lock (this)
                        {
                            if (PackCount(pack.ClientID, pack.MessageID) != long.MaxValue)
                                return null;
                            long packTotal = result.Count() / AESPlainPackSize + (result.Count() % AESPlainPackSize == 0 ? 0 : 1);
                            if (packTotal == 0)
                                packTotal = 1;
                            for (long i = 1; i < packTotal; i++)
                                SQLPack.Insert(new Pack(pack.ClientID, pack.MessageID, i, (-pack.MessageID).ToByte().Combine(i.ToByte()).Combine(result.Sub((int)(AESPlainPackSize * i), (int)(AESPlainPackSize * (i + 1)))).ToArray())).Execute();
                            var first = (-pack.MessageID).ToByte().Combine((-packTotal).ToByte()).Combine(result.Sub(0, (int)AESPlainPackSize));
                            SQLPack.Insert(new Pack(pack.ClientID, pack.MessageID, 0, first.ToArray())).Execute();
                            SetPackCount(pack.ClientID, pack.MessageID, -packTotal);
                            return aes.Encode(first);
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.ToString());
                }
                return null;
            }
            public void Dispose()
            {
                Disposed = true;
            }
            ///<summary>RSA和AES的数据解析逻辑。解析传输来的数据，返回编号、buffer index，和是否成功</summary>
            public class RSAAES
            {
                ///<summary>RSA加解密工具</summary>
                public Crypto.RSA RSA;
                ///<summary>AES加解密工具</summary>
                protected Crypto.AES DefaultAES;
                public RSAAES(Crypto.RSA RSA = null, Crypto.AES DefaultAES = null)
                {
                    this.RSA = RSA ?? new Crypto.RSA(1024, null);
                    this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic("zaldarel", default);
                }
                ///<summary>解密客户端传来的数据，返回分包和对应的AES加解密工具，失败则返回default</summary>
                public (BreakPointServer.Pack pack, Crypto.AES aes) Decode(IEnumerable<byte> Ciphertext)
                {

                    try
                    {
                        var e0 = RSA.CiphertextByteSize;
                        IEnumerable<byte> c = null;
                        IEnumerable<byte> a;
                        if (Ciphertext.Count() < e0)
                            a = DefaultAES.Decode(Ciphertext);
                        else if (Ciphertext.Count() == e0)
                            a = RSA.Decode(Ciphertext);
                        else
                        {
                            a = RSA.Decode(Ciphertext.Sub(0, e0));
                            c = Ciphertext.Sub(e0, -1);
                        }
                        var a1 = a.Sub(0, 8);
                        var a2 = a1.FromByte<long>();
                        Crypto.AES aes;
                        if (a2 == 0)
                            aes = DefaultAES;
                        else
                            aes = new Crypto.AESDynamic(a1, a1);
                        if (a2 > 0)
                            return (new Pack(a2, a.Sub(8, 16).FromByte<long>(), a.Sub(16, 24).FromByte<long>(), a.Sub(24, -1).Combine(aes.Decode(c)).ToArray()), aes);
                        else
                            return (new Pack(a2, 0, 0, a.Sub(8, -1).Combine(aes.Decode(c)).ToArray()), aes);
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e.ToString());
                        return default;
                    }
                }
            }
            ///<summary>客户端信息</summary> 
            public class Client
            {
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                public long Timestamp { get; set; } = 0;
                public Client(long ID, long Timestamp) { this.ID = ID; this.Timestamp = Timestamp; }
            }

            ///<summary>对方目前发来的消息</summary>
            public class Message
            {
                [SQL.PrimaryKey]
                public long ClientID { get; set; } = 0;
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                ///<summary>Int64.MaxValue表示处理中</summary> 
                public long PackCount { get; set; } = 0;
                public long Timestamp { get; set; } = 0;
                public Message(long ClientID, long ID, long PackCount, long Timestamp) { this.ClientID = ClientID; this.ID = ID; this.PackCount = PackCount; this.Timestamp = Timestamp; }
            }

            ///<summary>对方发来的消息分包</summary>
            public class Pack
            {
                [SQL.PrimaryKey]
                public long ClientID { get; set; } = 0;
                [SQL.PrimaryKey]
                public long MessageID { get; set; } = 0;
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                public byte[] Data { get; set; } = null;
                public Pack(long ClientID, long MessageID, long ID, byte[] Data) { this.ClientID = ClientID; this.MessageID = MessageID; this.ID = ID; this.Data = Data; }
            }

        }
        ///<summary>断点续传客户端：将消息分包加密发送，重发丢失的分包，并接收服务器的分包回复</summary>
#if net7
        [System.Runtime.Versioning.RequiresPreviewFeatures]
#endif
        public class BreakPointClient
        {
            protected RSAAES Rsaaes;
            private Func<IEnumerable<byte>> AcceptClientData;
            protected Action<IEnumerable<byte>> OnSend;
            protected Action<IEnumerable<byte>> OnReceive;
            protected SQL.Table<Message> SQLMessage;
            protected SQL.Table<ClientInfo> SQLClientInfo;
            protected SQL.Table<SendPack> SQLSendPack;
            protected SQL.Table<ReceivePack> SQLReceivePack;
            protected Random Random;
            protected bool Disposed;
            protected long MessageSendIntervalMileseconds;
            protected long MessageTimeoutMileseconds;
            protected ClientInfo clientInfo => SQLClientInfo.Select.Execute().First();
            protected long ClientID => SQLClientInfo.Select.ExecuteScalar<long>("ID", 0);
            protected long MessageMaxCount => SQLClientInfo.Select.ExecuteScalar<long>("MessageMaxCount", 0);
            protected long PackMaxCount => SQLClientInfo.Select.ExecuteScalar<long>("PackMaxCount", 0);
            protected long RSAAESPlainPackSize => SQLClientInfo.Select.ExecuteScalar<long>("RSAAESPlainPackSize", 0);
            protected long PackCount(long MessageID)
            {
                return SQLMessage.Select.Where(SQL.Param("ID").Equal(MessageID)).ExecuteScalar<long>("PackCount", 0);
            }
            protected void SetPackCount(long MessageID, long PackCount)
            {
                SQLMessage.Update().Set("PackCount", PackCount).Where(SQL.Param("ID").Equal(MessageID)).Execute();
            }
            protected static long NewTimestamp => zaldarel.ToTimestampMilliseconds(DateTime.UtcNow);
            ///<summary>生成一个未被使用的正数消息编号</summary>
            protected long NewMessageID
            {
                get
                {
                    long id;
                    do
                        id = this.Random.NextLong(0, long.MaxValue) + 1;
                    while (SQLMessage.Select.Where(SQL.Equal(new Message(id, 0, 0), null)).ExecuteCount() != 0);
                    return id;
                }
            }
            protected void FailOnReceive(long MessageID)
            {
                try
                {
                    OnReceive?.Invoke(null);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.ToString());
                }
                DeleteMessage(MessageID);
            }
            protected void UpdateClientInfo(long clientID, long messageMaxCount = 0, long packMaxCount = 0, long rSAAESPlainPackSize = 0)
            {
                if (messageMaxCount == 0)
                    messageMaxCount = MessageMaxCount;
                if (packMaxCount == 0)
                    packMaxCount = PackMaxCount;
                var oldPackSize = RSAAESPlainPackSize;
                if (rSAAESPlainPackSize == 0)
                    rSAAESPlainPackSize = oldPackSize;
                SQLClientInfo.Delete.Insert(new ClientInfo(clientID, messageMaxCount, packMaxCount, rSAAESPlainPackSize)).Execute();
                var sending = SQLMessage.Select.Where(SQL.Param("PackCount").MoreThan(-1)).Execute("ID");
                foreach (var message in sending)
                    RenewMessage(message.ID, oldPackSize != RSAAESPlainPackSize);
                var receiving = SQLMessage.Select.Where(SQL.Param("PackCount").LessThan(0)).Execute("ID");
                foreach (var message in receiving)
                    FailOnReceive(message.ID);
            }
            ///<summary>为消息换一个新编号重新发送，Resize为true时按新的分包尺寸重新分包</summary>
            protected void RenewMessage(long MessageID, bool Resize = false)
            {
                var newID = NewMessageID;
                SQLMessage.Update().Set("ID", newID).Set("PackCount", 0).Where(SQL.Param("ID").Equal(MessageID)).Execute();
                SQLReceivePack.Delete.Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
                if (Resize)
                {
                    var packs = SQLSendPack.Select.Where(SQL.Param("MessageID").Equal(MessageID)).OrderBy("ID").Asc.Execute("Data");
                    IEnumerable<byte> data = new byte[0];
                    foreach (var pack in packs)
                        data = data.Combine(pack.Data);
                    StoreSendPack(newID, data);
                    SQLSendPack.Delete.Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
                }
                else
                    SQLSendPack.Update().Set("MessageID", newID).Set("Timestamp", long.MaxValue).Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
            }
            protected void DeleteMessage(long MessageID)
            {
                SQLReceivePack.Delete.Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
                SQLSendPack.Delete.Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
                SQLMessage.Delete.Where(SQL.Param("ID").Equal(MessageID)).Execute();
            }
            protected void StoreSendPack(long MessageID, IEnumerable<byte> Data, long PackSize = 0)
            {
                if (PackSize == 0)
                    PackSize = RSAAESPlainPackSize;
                long count = Data.Count() / PackSize + (Data.Count() % PackSize == 0 ? 0 : 1);
                SQLSendPack.Insert(new SendPack(MessageID, 0, Data.Sub(0, (int)PackSize).ToArray(), long.MaxValue)).Execute();
                for (int i = 1; i < count; i++)
                    SQLSendPack.Insert(new SendPack(MessageID, i, Data.Sub((int)PackSize * i, (int)PackSize * (i + 1)).ToArray(), long.MaxValue)).Execute();
            }
            ///<summary>生成一个范围为1到Int64.MaxValue的随机编号（密码学随机数）</summary>
            internal static long NewRandomID()
            {
                var bytes = new byte[8];
                long value;
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    do
                    {
                        rng.GetBytes(bytes);
                        value = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
                    }
                    while (value == 0);
                }
                return value;
            }
            protected void SendRequestClientID()
            {
                var id = -NewRandomID();
                OnSend(Rsaaes.Encode(id, AcceptClientData()));
                SQLClientInfo.Update().Set("ID", id).Execute();
                LastTrySendTimestamp = NewTimestamp;
            }
            protected void SendSendPack()
            {
                var timeout = NewTimestamp - MessageTimeoutMileseconds;
                var packs = SQLSendPack.Select.Where(SQL.Param("Timestamp").LessOrEqualThan(timeout)).Limit(1).Execute("MessageID", "ID", "Data");
                foreach (var pack in packs)
                {
                    OnSend(Rsaaes.Encode(ClientID, pack.MessageID.ToByte().Combine(pack.ID.ToByte()).Combine(pack.Data)));
                    SQLSendPack.Update().Set("Timestamp", NewTimestamp).Where(SQL.Param("MessageID").Equal(pack.MessageID).And.Param("ID").Equal(pack.ID)).Execute();
                    LastTrySendTimestamp = NewTimestamp;
                    return;
                }
                if (SQLMessage.Select.Where(SQL.Param("PackCount").NotEqual(0)).ExecuteCount() >= MessageMaxCount)
                    return;
                var messages = SQLMessage.Select.Where(SQL.Param("PackCount").Equal(0)).OrderBy("Timestamp").Asc.Limit(1).Execute("ID");
                foreach (var message in messages)
                {
                    SQLSendPack.Update().Set("Timestamp", NewTimestamp).Where(SQL.Param("MessageID").Equal(message.ID).And.Param("ID").Equal(0)).Execute();
                    var count = SQLSendPack.Select.Where(SQL.Param("MessageID").Equal(message.ID)).ExecuteCount();
                    SetPackCount(message.ID, 1);
                    var data = SQLSendPack.Select.Where(SQL.Param("MessageID").Equal(message.ID).And.Param("ID").Equal(0)).ExecuteScalar<byte[]>("Data", null);
                    OnSend(Rsaaes.Encode(ClientID, message.ID.ToByte().Combine((-count).ToByte()).Combine(data)));
                    LastTrySendTimestamp = NewTimestamp;
                    return;
                }
            }
            protected void SendStoredMessages()
            {
                if (NewTimestamp - LastTrySendTimestamp < MessageSendIntervalMileseconds)
                    return;
                var timeout = NewTimestamp - MessageTimeoutMileseconds;
                var packs = SQLReceivePack.Select.Where(SQL.Param("Timestamp").LessOrEqualThan(timeout)).Limit(1).Execute("MessageID", "ID");
                foreach (var pack in packs)
                {
                    OnSend(Rsaaes.Encode(ClientID, (-pack.MessageID).ToByte().Combine(pack.ID.ToByte())));
                    SQLReceivePack.Update(new ReceivePack(pack.MessageID, pack.ID, null, NewTimestamp)).Execute();
                    LastTrySendTimestamp = NewTimestamp;
                    return;
                }
                SendSendPack();
            }
            protected void TrySend()
            {
                if (Rsaaes.RSA == null)
                {
                    if (NewTimestamp - LastTrySendTimestamp < MessageTimeoutMileseconds)
                        return;
                    OnSend(Rsaaes.Encode(0, null));
                    LastTrySendTimestamp = NewTimestamp;
                }
                else if (ClientID <= 0)
                {
                    if (NewTimestamp - LastTrySendTimestamp < MessageTimeoutMileseconds)
                        return;
                    SendRequestClientID();
                }
                else
                    SendStoredMessages();
            }
            protected void TrySendStoredMessages()
            {
                if (Rsaaes.RSA == null || ClientID <= 0)
                    return;
                SendStoredMessages();
            }
            protected long LastTrySendTimestamp = 0;
            protected long LastMessageTimestamp = 0;
            public BreakPointClient(Action<IEnumerable<byte>> OnSend = null, Action<IEnumerable<byte>> OnReceive = null, Crypto.RSAPublic RSA = null, Crypto.AES DefaultAES = null, long DefaultPackMaxSize = 1048576, long MessageSendIntervalMileseconds = 100, long MessageTimeoutMileseconds = 60000, SQL SQL = null, Random Random = null, Func<IEnumerable<byte>> AcceptClientData = null)
            {
                Rsaaes = new RSAAES(RSA, DefaultAES);
                this.OnSend = data => Task.Run(() => OnSend?.Invoke(data));
                this.OnReceive = OnReceive;
                SQLMessage = (SQL ?? new SQLiteInMemory()).GetTable<Message>();
                SQLClientInfo = SQLMessage.SQL.GetTable<ClientInfo>();
                SQLSendPack = SQLMessage.SQL.GetTable<SendPack>();
                SQLReceivePack = SQLMessage.SQL.GetTable<ReceivePack>();
                this.Random = Random ?? new Random();
                this.AcceptClientData = AcceptClientData ?? (() => new byte[0]);
                Disposed = false;
                this.MessageSendIntervalMileseconds = MessageSendIntervalMileseconds;
                this.MessageTimeoutMileseconds = MessageTimeoutMileseconds;
                var rsa = new Crypto.RSA(1024, null);
                if (DefaultPackMaxSize < rsa.CiphertextByteSize)
                    DefaultPackMaxSize = rsa.CiphertextByteSize;
                SQLClientInfo.Insert(new ClientInfo(0, 0, 0, rsa.PlaintextByteSize + DefaultPackMaxSize - rsa.CiphertextByteSize - (DefaultPackMaxSize - rsa.CiphertextByteSize) % Crypto.AES.BlockSize - 24)).Execute();
                Task.Run(() =>
                {
                    while (!Disposed)
                    {
                        var elapsed = NewTimestamp - LastTrySendTimestamp;
                        if (elapsed >= MessageSendIntervalMileseconds)
                        {
                            lock (this)
                            {
                                TrySend();
                            }
                            System.Threading.Thread.Sleep((int)MessageSendIntervalMileseconds);
                        }
                        else
                            System.Threading.Thread.Sleep((int)(MessageSendIntervalMileseconds - elapsed));
                    }
                });
            }
            public void Send(IEnumerable<byte> Data)
            {
                lock (this)
                {
                    var id = NewMessageID;
                    // Messages sent in one millisecond still go out in the order they were sent.
                    LastMessageTimestamp = Math.Max(NewTimestamp, LastMessageTimestamp + 1);
                    SQLMessage.Insert(new Message(id, 0, LastMessageTimestamp)).Execute();
                    StoreSendPack(id, Data);
                    TrySendStoredMessages();
                }
            }
            ///<summary>处理服务器传来的加密数据</summary>
            public void Receive(IEnumerable<byte> Ciphertext)
            {
                try
                {
                    lock (this)
                    {
                        if (ClientID == 0)
                        {
                            Rsaaes.RSA = new Crypto.RSAPublic(Rsaaes.DefaultAES.Decode(Ciphertext), null);
                            SendRequestClientID();
                            return;
                        }
                        var key = ClientID.ToByte();
                        var aes = new Crypto.AESDynamic(key, key);
                        var plaintext = aes.Decode(Ciphertext);
                        if (ClientID < 0)
                        {
                            var packMaxSize = plaintext.Sub(24, 32).FromByte<long>();
                            var packSize = Rsaaes.RSA.PlaintextByteSize + packMaxSize - Rsaaes.RSA.CiphertextByteSize - (packMaxSize - Rsaaes.RSA.CiphertextByteSize) % Crypto.AES.BlockSize - 24;
                            UpdateClientInfo(plaintext.Sub(0, 8).FromByte<long>(), plaintext.Sub(8, 16).FromByte<long>(), plaintext.Sub(16, 24).FromByte<long>(), packSize);
                            SendStoredMessages();
                            return;
                        }
                        var messageID = plaintext.Sub(0, 8).FromByte<long>();
                        if (messageID == 0)
                        {
                            var info = clientInfo;
                            info.ID = 0;
                            SQLClientInfo.Delete.Insert(info).Execute();
                            return;
                        }
                        var packID = plaintext.Sub(8, 16).FromByte<long>();
                        if (messageID > 0)
                        {
                            if (packID == -1)
                            {
                                if (SQLMessage.Select.Where(SQL.Param("ID").Equal(messageID)).ExecuteCount() == 0)
                                    return;
                                var count = PackCount(messageID);
                                if (count < 0)
                                    FailOnReceive(messageID);
                                else if (count > 0)
                                    RenewMessage(messageID);
                                SendStoredMessages();
                                return;
                            }
                            if (packID == -2)
                                packID = 0;
                            if (packID >= 0)
                            {
                                SQLSendPack.Update().Set("Timestamp", long.MaxValue).Where(SQL.Param("MessageID").Equal(messageID).And.Param("ID").Equal(packID)).Execute();
                                if (packID == 0)
                                {
                                    SQLSendPack.Update().Set("Timestamp", 0).Where(SQL.Param("MessageID").Equal(messageID).And.Param("ID").NotEqual(0)).Execute();
                                    SetPackCount(messageID, 2);
                                }
                                SendStoredMessages();
                            }
                            return;
                        }
                        var data = plaintext.Sub(16, -1);
                        messageID = -messageID;
                        if (packID == 0)
                            return;
                        if (packID < -1)
                        {
                            if (PackCount(messageID) != 0)
                            {
                                packID = -packID;
                                SQLReceivePack.Delete.Where(SQL.Param("MessageID").Equal(messageID)).Execute();
                                SQLReceivePack.Insert(new ReceivePack(messageID, 0, data.ToArray(), long.MaxValue)).Execute();
                                for (int i = 1; i < packID; i++)
                                    SQLReceivePack.Insert(new ReceivePack(messageID, i, new byte[0], 0)).Execute();
                                SQLSendPack.Update().Set("Timestamp", long.MaxValue).Where(SQL.Param("MessageID").Equal(messageID)).Execute();
                                SetPackCount(messageID, -packID + 1);
                            }
                            return;
                        }
                        IEnumerable<byte> message = null;
                        if (packID == -1)
                        {
                            if (PackCount(messageID) != 0)
                                message = data;
                        }
                        else if (SQLReceivePack.Select.Where(SQL.Equal(new SendPack(messageID, packID, null, 0), null).And.Param("Timestamp").NotEqual(long.MaxValue)).ExecuteCount() > 0)
                        {
                            SQLReceivePack.Update(new ReceivePack(messageID, packID, data.ToArray(), long.MaxValue)).Execute();
                            var count = PackCount(messageID);
                            if (count != -1)
                            {
                                SetPackCount(messageID, count + 1);
                                return;
                            }
                            var packs = SQLReceivePack.Select.Where(SQL.Param("MessageID").Equal(messageID)).OrderBy("ID").Asc.Execute("Data");
                            message = new byte[0];
                            foreach (var pack in packs)
                                message = message.Combine(pack.Data);
                        }
                        if (message != null)
                        {
                            try
                            {
                                OnReceive?.Invoke(message);
                            }
                            catch (Exception e)
                            {
                                Debug.WriteLine(e.ToString());
                            }
                            DeleteMessage(messageID);
                            SendStoredMessages();
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.ToString());
                }
            }
            public void Dispose()
            {
                Disposed = true;
            }

            ///<summary>RSA和AES的数据解析逻辑。解析传输来的数据，返回编号、buffer index，和是否成功</summary>
            public class RSAAES
            {
                ///<summary>RSA加解密工具</summary>
                public Crypto.RSAPublic? RSA;
                public Crypto.AES DefaultAES;
                public RSAAES(Crypto.RSAPublic RSA = null, Crypto.AES DefaultAES = null)
                {
                    this.RSA = RSA;
                    this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic("zaldarel", default);
                }
                ///<summary>使用服务器的RSA密钥加密编号和传输数据，超出RSA容量的部分用以编号为密钥的AES加密</summary>
                ///<param name="ClientID">编号，0表示服务器和客户端首次连接</param>
                ///<param name="Plaintext">传送的数据内容</param>
                ///<returns>加密数据</returns>
                public IEnumerable<byte> Encode(long ClientID = 0, IEnumerable<byte> Plaintext = null)
                {
                    if (ClientID == 0)
                        return Crypto.Encode(DefaultAES, 0L);
                    var a = ClientID.ToByte();
                    var aes = new Crypto.AESDynamic(a, a);
                    var len = RSA.PlaintextByteSize - 8;
                    if (Plaintext == null)
                        return RSA.Encode(a);
                    else if (Plaintext.Count() <= len)
                        return RSA.Encode(a.Combine(Plaintext));
                    else
                        return RSA.Encode(a.Combine(Plaintext.Sub(0, len))).Combine(aes.Encode(Plaintext.Sub(len, -1)));
                }
                ///<summary>使用服务器返回的编号，解密从服务器传回的数据。</summary>
                ///<returns>传输解密后的数据，包含编号和传输数据，失败则返回null。</returns>
                public IEnumerable<byte> Decode(long ClientID, IEnumerable<byte> Ciphertext)
                {
                    try
                    {
                        if (ClientID == 0)
                            return DefaultAES.Decode(Ciphertext);
                        var a = ClientID.ToByte();
                        var aes = new Crypto.AESDynamic(a, a);
                        return aes.Decode(Ciphertext);
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e.ToString());
                        return null;
                    }
                }
            }
            ///<summary>客户端配置</summary> 
            public class ClientInfo
            {
                ///<summary>服务器分配的客户端ID</summary> 
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                ///<summary>服务器允许客户端同时传输的消息量</summary> 
                public long MessageMaxCount { get; protected set; } = 0;
                public long PackMaxCount { get; protected set; } = 0;
                public long RSAAESPlainPackSize { get; protected set; } = 0;
                public ClientInfo(long ID, long MessageMaxCount, long PackMaxCount, long RSAAESPlainPackSize) { this.ID = ID; this.MessageMaxCount = MessageMaxCount; this.PackMaxCount = PackMaxCount; this.RSAAESPlainPackSize = RSAAESPlainPackSize; }
            }
            ///<summary>存储待发送的消息</summary>
            public class Message
            {
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                ///<summary>0表示尚未发送，负数表示正在接收回复分包</summary>
                public long PackCount { get; set; } = 0;
                public long Timestamp { get; set; } = 0;
                public Message() { }
                public Message(long ID, long PackCount, long Timestamp) { this.ID = ID; this.PackCount = PackCount; this.Timestamp = Timestamp; }
            }
            ///<summary>待发送的消息分包</summary> 
            public class SendPack
            {
                [SQL.PrimaryKey]
                public long MessageID { get; protected set; } = 0;
                [SQL.PrimaryKey]
                public long ID { get; protected set; } = 0;
                ///<summary>按RSAAESPlainPackSize分包后的数据</summary> 
                public byte[] Data { get; protected set; } = null;
                public long Timestamp { get; protected set; } = 0;
                public SendPack() { }
                public SendPack(long MessageID, long ID, byte[] Data, long Timestamp) { this.MessageID = MessageID; this.ID = ID; this.Data = Data; this.Timestamp = Timestamp; }
            }
            ///<summary>从服务器传来的消息分包</summary>
            public class ReceivePack
            {
                [SQL.PrimaryKey]
                public long MessageID { get; protected set; } = 0;
                [SQL.PrimaryKey]
                public long ID { get; protected set; } = 0;
                public byte[] Data { get; protected set; } = null;

                public long Timestamp { get; protected set; } = 0;
                public ReceivePack() { }
                public ReceivePack(long MessageID, long ID, byte[] Data, long Timestamp) { this.MessageID = MessageID; this.ID = ID; this.Data = Data;  this.Timestamp = Timestamp; }
            }
        }
    }
}
