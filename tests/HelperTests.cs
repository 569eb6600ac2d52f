/*
 * Drives the built program end to end the way its client would: each test copies the build output
 * into a fresh temporary folder, starts it under mono on two free loopback ports, and talks to it
 * through sockets. Commands go out as a 4-byte length followed by comma-separated UTF-8 text, and
 * getfile replies come back with the same length prefix. An HttpListener server acts as the
 * resource host: it serves bytes from a dictionary and counts requests per path, so tests can tell
 * cached reads from downloads. The using blocks dispose the Helper, which kills the process and
 * deletes its folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace dcjhelper.Tests
{
    /// <summary>
    /// 像游戏客户端一样使用程序：复制编译输出到临时目录，用 mono 启动，通过回环地址的 socket 通信
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// A policy request is this text ending in a NUL byte, and both ports are expected to
        /// answer it.
        /// </summary>
        const String PolicyRequest = "<policy-file-request/>\0";

        [Fact]
        public void PolicyPortAndMainPortAnswerCrossDomainXml()
        {
            using (Helper h = new Helper())
            {
                // 发送前就复位的连接不影响后面的策略请求
                using (Socket s = h.Connect(h.SecurityPort))
                {
                    // A linger time of zero makes Close send a reset instead of a normal shutdown,
                    // so the program sees a connection dropped before any request arrives.
                    s.LingerState = new LingerOption(true, 0);
                }
                String xml;
                using (Socket s = h.Connect(h.SecurityPort))
                {
                    s.Send(Encoding.UTF8.GetBytes(PolicyRequest));
                    // With end set to null this reads until the program closes, so the policy port
                    // is expected to close after it answers.
                    xml = ReceiveText(s, null);
                }
                Assert.StartsWith("<?xml", xml);
                // The policy grants access to the main port only, not to the policy port.
                Assert.Contains("<allow-access-from domain=\"*\" to-ports=\"" + h.Port + "\"/></cross-domain-policy>", xml);

                using (Socket s = h.Connect(h.Port))
                {
                    s.Send(Encoding.UTF8.GetBytes(PolicyRequest));
                    // Here the reading stops at the closing tag instead of waiting for a close,
                    // and the same connection then still takes a command.
                    Assert.Equal(xml, ReceiveText(s, "</cross-domain-policy>"));

                    File.WriteAllText(Path.Combine(h.AppDir, "a.txt"), "a");
                    Send(s, "delfile,a.txt");
                    // Commands get no reply, so the test polls the file system until the effect
                    // shows.
                    WaitFor(() => !File.Exists(Path.Combine(h.AppDir, "a.txt")));
                }
            }
        }

        [Fact]
        public void DelfileRemovesFileInProgramFolderOnly()
        {
            using (Helper h = new Helper())
            using (Socket s = h.Connect(h.Port))
            {
                String outside = Path.Combine(h.Root, "outside.txt");
                File.WriteAllText(outside, "o");
                File.WriteAllText(Path.Combine(h.AppDir, "a.txt"), "a");

                // The test relies on commands on one connection being handled in order. Once a.txt
                // is gone, the refused ../ path has already been processed, so the checks below do
                // not race it.
                Send(s, "delfile,../outside.txt");
                Send(s, "delfile,a.txt");
                WaitFor(() => !File.Exists(Path.Combine(h.AppDir, "a.txt")));

                Assert.True(File.Exists(outside));
                Assert.Contains("[ERR]", h.Log());
            }
        }

        [Fact]
        public void DelpathRemovesFolderWithContents()
        {
            using (Helper h = new Helper())
            using (Socket s = h.Connect(h.Port))
            {
                String res = Path.Combine(h.AppDir, "res");
                Directory.CreateDirectory(Path.Combine(res, "sub"));
                File.WriteAllText(Path.Combine(res, "a.txt"), "a");
                File.WriteAllText(Path.Combine(res, "sub", "b.txt"), "b");

                Send(s, "delpath,res");
                WaitFor(() => !Directory.Exists(res));
            }
        }

        [Fact]
        public void ExitsAfterLastClientLeaves()
        {
            using (Helper h = new Helper())
            {
                // Connecting and closing at once leaves no clients, and the program is expected to
                // quit on its own within 25 seconds.
                h.Connect(h.Port).Close();
                Assert.True(h.Process.WaitForExit(25000), "程序没有自动退出");
            }
        }

        [Fact]
        public void GetfileCachesByServerHashList()
        {
            using (WebServer web = new WebServer())
            using (Helper h = new Helper())
            {
                web.Files["/res/updatelisthash.res"] = HashList(("res/a.txt", 1), ("res/b.txt", 2));
                web.Files["/res/a.txt"] = Encoding.UTF8.GetBytes("A1");
                web.Files["/res/b.txt"] = Encoding.UTF8.GetBytes("B1");

                using (Socket s = h.Connect(h.Port))
                {
                    // Only updatelisthash.res in the same folder is served, and the request count
                    // checked at the end shows the program fetches it for each initmd5.
                    Send(s, "initmd5," + web.Url + "res/updatelistwd.res");
                    Assert.Equal("A1", GetFile(s, web, "res/a.txt"));
                    Assert.Equal("A1", File.ReadAllText(Path.Combine(h.AppDir, "res", "a.txt")));
                    Assert.Equal("B1", GetFile(s, web, "res/b.txt"));

                    web.Files["/res/a.txt"] = Encoding.UTF8.GetBytes("A2");
                    web.Files["/res/b.txt"] = Encoding.UTF8.GetBytes("B2");
                    // The content changed but its hash did not, so the cached A1 comes back and
                    // a.txt stays at one request.
                    Assert.Equal("A1", GetFile(s, web, "res/a.txt"));
                    Assert.Equal(1, web.Requests["/res/a.txt"]);
                }
                Assert.True(File.Exists(Path.Combine(h.AppDir, "updatelist.dat")));

                // 重启后本地列表从 updatelist.dat 读入；b.txt 的服务器版本已变
                h.Restart();
                // After the restart, a.txt has hash 1, which matches the saved 1, so it is read
                // from disk and its count stays 1. b.txt has hash 3 against the saved 2, so it is
                // downloaded again, giving B2 and a second request.
                web.Files["/res/updatelisthash.res"] = HashList(("res/a.txt", 1), ("res/b.txt", 3));
                using (Socket s = h.Connect(h.Port))
                {
                    Send(s, "initmd5," + web.Url + "res/updatelistwd.res");
                    Assert.Equal("A1", GetFile(s, web, "res/a.txt"));
                    Assert.Equal("B2", GetFile(s, web, "res/b.txt"));
                }
                Assert.Equal(2, web.Requests["/res/updatelisthash.res"]);
                Assert.Equal(1, web.Requests["/res/a.txt"]);
                Assert.Equal(2, web.Requests["/res/b.txt"]);
            }
        }

        [Fact]
        public void GetfileDownloadErrorGivesNoReplyAndConnectionGoesOn()
        {
            using (WebServer web = new WebServer())
            using (Helper h = new Helper())
            using (Socket s = h.Connect(h.Port))
            {
                web.Files["/res/a.txt"] = Encoding.UTF8.GetBytes("A1");

                // missing.txt gives a 404. The next reply must be the first bytes on the socket,
                // which shows that nothing was sent for the failed request.
                Send(s, "getfile," + web.Url + "res/missing.txt,res/missing.txt");
                Assert.Equal("A1", GetFile(s, web, "res/a.txt"));
                Assert.Contains("[ERR]", h.Log());
                Assert.False(File.Exists(Path.Combine(h.AppDir, "res", "missing.txt")));
            }
        }

        [Fact]
        public void GetfileCommandSplitAcrossReadsOrLongerThan1024IsRead()
        {
            using (WebServer web = new WebServer())
            using (Helper h = new Helper())
            using (Socket s = h.Connect(h.Port))
            {
                web.Files["/res/a.txt"] = Encoding.UTF8.GetBytes("A1");

                byte[] body = Encoding.UTF8.GetBytes("getfile," + web.Url + "res/a.txt,res/a.txt");
                s.Send(BitConverter.GetBytes(body.Length));
                // The body goes out in two pieces with a pause between them, so the program must
                // keep reading until the announced length has arrived.
                s.Send(body, 0, 10, SocketFlags.None);
                Thread.Sleep(300);
                s.Send(body, 10, body.Length - 10, SocketFlags.None);
                Assert.Equal("A1", Reply(s));

                // The 1100-character query pushes the command past 1024 bytes. The web server
                // matches on AbsolutePath, so a.txt is still served.
                Send(s, "getfile," + web.Url + "res/a.txt?" + new String('x', 1100) + ",res/a.txt");
                Assert.Equal("A1", Reply(s));
            }
        }

        static String GetFile(Socket s, WebServer web, String name)
        {
            Send(s, "getfile," + web.Url + name + "," + name);
            return Reply(s);
        }

        /// <summary>
        /// getfile 的回复：数据长度(4字节)|数据
        /// </summary>
        static String Reply(Socket s)
        {
            // The length is decoded in host byte order, matching the way Send encodes it.
            int length = BitConverter.ToInt32(ReceiveBytes(s, 4), 0);
            return Encoding.UTF8.GetString(ReceiveBytes(s, length));
        }

        /// <summary>
        /// 协议：数据长度(4字节)|命令,参数1,...
        /// </summary>
        static void Send(Socket s, String cmd)
        {
            byte[] body = Encoding.UTF8.GetBytes(cmd);
            s.Send(BitConverter.GetBytes(body.Length));
            s.Send(body);
        }

        static byte[] ReceiveBytes(Socket s, int count)
        {
            byte[] data = new byte[count];
            // Receive may return fewer bytes than asked for, so this loops. A return of 0 means
            // the peer closed, which fails the test instead of looping forever.
            for (int got = 0; got < count; )
            {
                int n = s.Receive(data, got, count - got, SocketFlags.None);
                Assert.True(n > 0, "连接已关闭");
                got += n;
            }
            return data;
        }

        /// <summary>
        /// 收文本直到 end 出现，end 为 null 时直到对方关闭
        /// </summary>
        static String ReceiveText(Socket s, String end)
        {
            MemoryStream text = new MemoryStream();
            byte[] buffer = new byte[1024];
            int n;
            // The whole text is decoded again on each pass, so an end marker split across two
            // receives is still found.
            while ((end == null || !Encoding.UTF8.GetString(text.ToArray()).EndsWith(end)) && (n = s.Receive(buffer)) > 0)
            {
                text.Write(buffer, 0, n);
            }
            return Encoding.UTF8.GetString(text.ToArray());
        }

        static void WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                // The test fails after 10 seconds of polling.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "等待超时");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Builds the zlib-compressed hash list: for each entry, a 1-byte key length, the UTF-8
        /// key, then the value as 4 bytes in host order. For example, ("res/a.txt", 1) gives 9, the
        /// 9 key bytes, then 01 00 00 00 on a little-endian host. Keys must be shorter than 256
        /// bytes because of the byte cast.
        /// </summary>
        static byte[] HashList(params (String key, uint value)[] entries)
        {
            MemoryStream ms = new MemoryStream();
            // leaveOpen keeps ms usable. Disposing the zlib stream is what writes the last block
            // and the checksum before ToArray runs.
            using (ZLibStream z = new ZLibStream(ms, CompressionLevel.Optimal, true))
            {
                foreach ((String key, uint value) in entries)
                {
                    byte[] k = Encoding.UTF8.GetBytes(key);
                    z.WriteByte((byte)k.Length);
                    z.Write(k, 0, k.Length);
                    z.Write(BitConverter.GetBytes(value), 0, 4);
                }
            }
            return ms.ToArray();
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and then released for the
            // caller.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// 临时目录 Root 下的程序副本 Root/app，用 mono 启动
        /// </summary>
        sealed class Helper : IDisposable
        {
            public readonly String Root = Path.Combine(Path.GetTempPath(), "dcjhelper-" + Guid.NewGuid().ToString("N"));
            public String AppDir { get { return Path.Combine(Root, "app"); } }
            public Process Process;
            public int Port;
            public int SecurityPort;

            public Helper()
            {
                // The test assembly carries the path of the build folder in its AssemblyMetadata
                // attribute.
                String buildDir = typeof(Helper).Assembly.GetCustomAttribute<AssemblyMetadataAttribute>().Value;
                Directory.CreateDirectory(AppDir);
                // Only the top-level files are copied; subfolders of the build output are not.
                foreach (String f in Directory.GetFiles(buildDir))
                {
                    File.Copy(f, Path.Combine(AppDir, Path.GetFileName(f)));
                }
                Start();
            }

            void Start()
            {
                Port = FreePort();
                SecurityPort = FreePort();
                // The arguments are the main port, then the policy port.
                ProcessStartInfo info = new ProcessStartInfo("mono", "dcjhelper.exe " + Port + " " + SecurityPort);
                info.WorkingDirectory = AppDir;
                info.UseShellExecute = false;
                // Both streams are redirected and read asynchronously, so the program never blocks
                // on a full pipe. No handlers are attached, so the lines are dropped.
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                Process = Process.Start(info);
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
            }

            void Stop()
            {
                if (!Process.HasExited)
                {
                    Process.Kill();
                }
                // Waiting here means the process is gone before Dispose deletes its folder or
                // Start launches the next copy.
                Process.WaitForExit(10000);
            }

            public void Restart()
            {
                Stop();
                Start();
            }

            /// <summary>
            /// 连接程序的端口，程序刚启动时端口可能还没打开
            /// </summary>
            public Socket Connect(int port)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (true)
                {
                    Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // A 10-second receive timeout turns a missing reply into an exception instead
                    // of a hang.
                    s.ReceiveTimeout = 10000;
                    try
                    {
                        s.Connect(IPAddress.Loopback, port);
                        return s;
                    }
                    catch (SocketException) when (watch.Elapsed < TimeSpan.FromSeconds(20) && !Process.HasExited)
                    {
                        s.Dispose();
                        Thread.Sleep(100);
                    }
                }
            }

            public String Log()
            {
                // The file is opened with write and delete sharing, so it can be read while the
                // program still holds it open.
                using (FileStream f = new FileStream(Path.Combine(AppDir, "debugLog.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    return new StreamReader(f).ReadToEnd();
                }
            }

            public void Dispose()
            {
                Stop();
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// 回环地址上的资源服务器，记下每个路径的请求次数
        /// </summary>
        sealed class WebServer : IDisposable
        {
            public readonly ConcurrentDictionary<String, byte[]> Files = new ConcurrentDictionary<String, byte[]>();
            public readonly ConcurrentDictionary<String, int> Requests = new ConcurrentDictionary<String, int>();
            /// <summary>
            /// FreePort runs for each instance, so every server gets its own port.
            /// </summary>
            public readonly String Url = "http://127.0.0.1:" + FreePort() + "/";
            readonly HttpListener listener = new HttpListener();
            volatile bool stopped;

            public WebServer()
            {
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        String path = c.Request.Url.AbsolutePath;
                        // The request is counted before the lookup, so paths that get a 404 are
                        // counted too.
                        Requests.AddOrUpdate(path, 1, (p, n) => n + 1);
                        byte[] data;
                        if (Files.TryGetValue(path, out data))
                        {
                            c.Response.OutputStream.Write(data, 0, data.Length);
                        }
                        else
                        {
                            c.Response.StatusCode = 404;
                        }
                        c.Response.Close();
                    }
                }
                catch (Exception) when (stopped)
                {
                }
            }

            public void Dispose()
            {
                stopped = true;
                listener.Close();
            }
        }
    }
}
