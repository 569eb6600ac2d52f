/*
 * Runs a helper process that listens only on the loopback address and serves two kinds of client.
 * It answers cross-domain policy requests on port 843 and on securityPort. It also accepts command
 * connections on myPort, handling each one on its own thread. A command message is a 4-byte length
 * followed by comma-separated UTF-8 text; it can fetch a file through FileLoader, load the local
 * and server MD5 lists, or delete files and directories under the program directory. The
 * connection threads share runCount, the stop flag endflag and the two MD5 hashtables. When the
 * last connection closes, a timer starts, and the process exits if no client has connected again
 * within ExitCheckTime milliseconds.
 */
using System;
using System.Text;
using System.Collections;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using System.IO;
using System.Diagnostics;

namespace dcjhelper
{
   public class Program
    {
       /// <summary>
       /// Main adds this enum's integer value to both base ports, so changing it moves the work
       /// port and the policy port together and keeps them 101 apart.
       /// </summary>
       public static EnumGamePort curGameType = EnumGamePort.XYJ;
       //md5list文件名
       public static string MD5FILE_NAME = "updatelist.dat";

       //远程命令
       private static string CMD_GETFILE = "getfile"; //获取文件
       /// <summary>
       /// Each of these strings is compared with the first comma-separated field of a received
       /// message; the number of fields must also match exactly, otherwise the message is ignored
       /// without any reply.
       /// </summary>
       private static string CMD_INITMD5 = "initmd5"; //初始化MD5表
       private static string CMD_DELETEFILE = "delfile"; //删除文件
       private static string CMD_DELETEPATH = "delpath"; //删除目录

       //本机工作端口
       private static int myPort = -1;
       //本机安全策略工作端口
       private static int securityPort = -1;

       private static Socket serverSocket;
       private static Socket securitySocket;
       //解决flash slecket 843端口问题
       private static Socket security843Socket;

       //工作连接数
       private static object runCount = 0;
       /// <summary>
       /// runCount holds a boxed int and is replaced by a new box on every change, so a separate
       /// fixed object serves as its lock; every read and write of runCount happens inside
       /// lock(runCountLock).
       /// </summary>
       private static object runCountLock = new object();
       /// <summary>
       /// Set to true at the end of downloadMD5list whether the download and parsing succeeded or
       /// not.
       /// </summary>
       public static object isMD5Loaded = false;
       /// <summary>
       /// Interval of checkExitTime in milliseconds; the timer is reset to this value before each
       /// start, so every countdown lasts the full period.
       /// </summary>
       public static double ExitCheckTime = 15000; // 15*1000  超过15000ms就关
        //15秒后自动退出 
       private static System.Timers.Timer checkExitTime = new System.Timers.Timer(ExitCheckTime);

       /// <summary>
       /// 本地存储的MD5列表
       /// </summary>
       public static Hashtable localSaveMD5Map;
       /// <summary>
       /// 服务器的MD5列表
       /// </summary>
       public static Hashtable serverMD5Map;

       /// <summary>
       /// Stop flag set by exitProcess; each accept loop checks it after Accept returns and leaves
       /// its loop when it is true.
       /// </summary>
       private static object endflag = false;//运行状态
       public static Thread myThread = null;
       public static Thread securityThread = null;
       public static Thread security843Thread = null;

       /// <summary>
       /// Set once in Main to the startup directory; every log, list and delete path is resolved
       /// against it.
       /// </summary>
       public static string exePath = null;

       /// <summary>
       /// Set before the first download begins, so only the first initmd5 command in the life of
       /// the process triggers downloadMD5list.
       /// </summary>
       public static bool isLoadedMd5ListFlag = false;

       /// <summary>
       /// Serializes appends to debugLog.txt, which client threads, accept threads and the timer
       /// thread all write.
       /// </summary>
       private static object logLock = new object();

       /// <summary>
       /// Path.Combine returns s unchanged when s is rooted, so this method does not keep paths
       /// inside exePath; client-supplied delete paths go through toExePathWithin instead.
       /// </summary>
       public static string toExePath(string s)
       {
           return Path.Combine(exePath, s);
       }

       internal static string toExePathWithin(string s)
       {
           // An empty exePath falls back to the current directory, so the bounds check always has
           // an absolute base to compare against.
           string basePath = Path.GetFullPath(string.IsNullOrEmpty(exePath) ? "." : exePath);
           string fullPath = Path.GetFullPath(Path.Combine(basePath, s));
           // The trailing separator keeps sibling directories out: with base C:\game, the path
           // C:\game2\x fails the test because the prefix is C:\game\ rather than C:\game.
           string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
           // Worked example: base C:\game with s "..\x.txt" resolves to C:\x.txt, which lacks the
           // prefix and throws. An empty s or "." resolves to the base itself, which has no
           // trailing separator, so the program directory itself is also rejected.
           if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
           {
               throw new UnauthorizedAccessException("路径超出程序目录: " + s);
           }
           return fullPath;
       }

        static void Main(string[] args)
        {
            // Main computes the ports, clears the old log, applies any port arguments, and refuses
            // to start a second copy. It then binds the three listeners in order: a failure on 843
            // is only logged, while a failure on the policy port or the work port ends the
            // process. Main returns after starting the accept threads, and those threads keep the
            // process running.
            exePath = System.Windows.Forms.Application.StartupPath;

            myPort = 8484 + (int)curGameType;
            securityPort = 8585 + (int)curGameType;
            // Raises the per-host limit on concurrent HTTP connections for web requests made
            // anywhere in the process.
            System.Net.ServicePointManager.DefaultConnectionLimit = 512;

                    try
                    {
                        System.IO.File.Delete(toExePath( "debugLog.txt" ));
                    }
                    catch (Exception e)
                    {
                        OutputDebugLog("删除日志文件 错误" + e.Message);

                    }
                    // With no default proxy, web requests made in the process connect directly.
                    System.Net.WebRequest.DefaultWebProxy = null ;
            if (args != null && args.Length >= 2)
            {
                // Two arguments replace both computed ports. int.Parse throws on non-numeric text,
                // and that exception ends Main before anything is bound.
                myPort = int.Parse(args[0]);
                securityPort = int.Parse(args[1]);
            }
            Console.WriteLine( "游戏帮手v0.41" );

            // RunOne returns false when another process with the same name is running from the
            // same executable file.
            if (!RunOne())
            {
                OutputDebugLog("启动失败，重复进程");

                return;
            }

            OutputDebugLog("启动成功");

            IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
            try
            {
                                // A bind failure here does not stop the process, because policy
                                // requests are also answered on securityPort and on the first
                                // message of the work socket.
                                security843Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ipEndPoint2 = new IPEndPoint(ipAddress, 843);
                security843Socket.Bind(ipEndPoint2);
                security843Socket.Listen(10);
                security843Thread = new Thread( new ThreadStart(ListenSecurity843Connect) );
                security843Thread.Priority = ThreadPriority.Highest;
                security843Thread.Start();
                OutputDebugLog("启动843安全策略监听成功");
                Console.WriteLine("启动843安全策略监听{0}成功",security843Socket.LocalEndPoint);
            }
            catch (Exception e)
            {
                OutputDebugLog("启动843安全策略监听失败"+e.Message);
                Console.WriteLine("启动843安全策略监听失败 {0}", e.Message);
            }

            try
            {
                securitySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ipEndPoint3 = new IPEndPoint(ipAddress, securityPort);
                securitySocket.Bind(ipEndPoint3);
                securitySocket.Listen(10);
                securityThread = new Thread(new ThreadStart(ListenSecurityConnect));
                securityThread.Priority = ThreadPriority.Highest;
                securityThread.Start();
                OutputDebugLog("启动安全策略监听成功");
                Console.WriteLine("启动安全策略监听成功 {0}", securitySocket.LocalEndPoint);
            }
            catch (Exception e)
            {
                OutputDebugLog("启动安全策略监听失败" + e.Message);
                Console.WriteLine("启动安全策略监听失败 {0}", e.Message);
                // exitProcess ends in Environment.Exit, so the return after it only matters if
                // that call fails.
                exitProcess();

                return;
            }

            try
            {
                serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, myPort);
                serverSocket.Bind(ipEndPoint);
                serverSocket.Listen(255);
                OutputDebugLog("启动监听成功");

                Console.WriteLine("启动监听成功 {0}", serverSocket.LocalEndPoint);

            }
            catch (Exception e)
            {
                OutputDebugLog("启动监听失败" + e.Message);

                Console.WriteLine("启动监听失败 {0}", e.Message);
                exitProcess();
                return;

            }

            //创建工作线程 
            myThread = new Thread(new ThreadStart(ListenClientConnect));

            myThread.Start();

            OutputDebugLog("启动等待监听" );
            // The timer is given its handler but is not started here; only a client connection
            // closing with runCount at zero starts it, so a process that never gets a client stays
            // running.
            checkExitTime.Elapsed += new System.Timers.ElapsedEventHandler(checkExitTime_Elapsed); 
        }
         public static  void checkExitTime_Elapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread. It holds runCountLock so that a client connecting at the
            // same moment cannot slip in between the count check and the exit.
            lock (runCountLock)
            {

                if ((int)runCount <= 0)
                {
                    addComLog("[][]结束计时结束程序 runCount:" + runCount);
                    exitProcess();
                }
                else
                {
                    addComLog("[][]停止结束计时 runCount:" + runCount);

                    // A client connected during the countdown, so the timer stops; the next time
                    // the count returns to zero, the countdown restarts with a full interval.
                    checkExitTime.Stop();

                    checkExitTime.Interval = Program.ExitCheckTime;

                }

            }

        }
         private static void exitProcess()
         {
             //停止主线程
             lock (endflag)
             {
                 // Set before any listener is closed, so that when Accept throws because its
                 // listener was closed, the loop sees the flag and breaks instead of looping.
                 endflag = true;
             }

                 try
                 {
                     if (security843Socket != null)
                     {
                         // Closing a listener makes its blocked Accept throw, which lets that
                         // thread reach the endflag check; Join then waits up to 2 seconds for the
                         // thread to finish.
                         security843Socket.Close();
                                 try
                                 {
                                     if (security843Thread != null)
                                     {
                                         security843Thread.Join(2000);//当前线程会在此等待
                                     }
                                 }
                                 catch (Exception e)
                                 {
                                 }
                     }
                     if (securitySocket != null)
                     {
                         securitySocket.Close();
                                 try
                                 {
                                     if (securityThread != null)
                                     {
                                         securityThread.Join(2000);//当前线程会在此等待
                                     }
                                 }
                                 catch (Exception e)
                                 {
                                 }

                     }

                     if (serverSocket != null)
                     {
                         serverSocket.Close();
                         
                                 try
                                 {
                                     if ( myThread != null)
                                     {
                                         myThread.Join(2000);//当前线程会在此等待
                                     }
                                 }
                                 catch (Exception e)
                                 {
                                 }

                     }



                 }
                 catch (Exception e)
                 {
                 }

                 // Ends the process even if the Join calls timed out or client handler threads are
                 // still running.
                 Environment.Exit(0);
             

         }

        private static Boolean RunOne( )
        {
            // The executing assembly's location has forward slashes turned into backslashes before
            // it is compared with each process's main module path, so only a copy launched from
            // the same file counts as a duplicate.
            Process process = Process.GetCurrentProcess();
            Process[] arrayProcess = Process.GetProcessesByName(process.ProcessName);
 
            foreach (Process p in arrayProcess)
            if (p.Id != process.Id &&
            System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == 
            p.MainModule.FileName) 
            {
                return false ;

               }
            return true;

        }
        /// <summary>
        /// 监听843端口安全策略申请
        /// </summary>
        static void ListenSecurity843Connect()
        {
            // Answers policy requests on port 843 one client at a time: it reads a single chunk of
            // up to 1024 bytes, ignores what it contains, sends the policy XML and closes the
            // socket. The buffer is reused for every client.
            Byte[] buffer = new Byte[1024];
            while (true)
            {
                //阻塞 等待客户端连接
                Socket myClientSocket = null;
                try
                {
                    // When exitProcess closes the listener, Accept throws; the client socket stays
                    // null and the endflag check below ends the loop.
                    myClientSocket = security843Socket.Accept();
                }
                catch (Exception e)
                {
                    Console.WriteLine("异常843ListenSecurityConnect{0}！", e.Message);
                    OutputDebugLog("异常843ListenSecurityConnect");
                }
                lock (endflag)
                {
                    if ((Boolean)endflag)
                        {
                            
                            try
                            {
                                if (myClientSocket != null)
                                {
                                    myClientSocket.Close();
                                    myClientSocket = null;
                                }
                            }
                            catch (Exception e)
                            {
                            }

                            break;
                        }
                }
                if (myClientSocket != null)
                {
                    try
                    {
                        // The request is read only so that the client's bytes are consumed before
                        // the reply; its content is not checked.
                        myClientSocket.Receive(buffer);

                        SendCrossdomain(myClientSocket);
                        Console.WriteLine("843发送安全文件{0}！", myClientSocket.RemoteEndPoint);
                        OutputDebugLog("843发送安全文件");
                    }
                    catch (Exception e)
                    {
                        OutputDebugLog("843发送安全文件 错误" + e.Message);
                    }
                    myClientSocket.Close();
                }
            }
        }
         /// <summary>
        /// 监听安全策略申请
        /// </summary>
        static void ListenSecurityConnect()
        {
            // Works the same way as the port-843 loop but on securityPort, and uses the same stop
            // flag to end.
            Byte[] buffer = new Byte[1024];
            while (true)
            {
                //阻塞 等待客户端连接
                Socket myClientSocket = null;
                try
                {
                    myClientSocket = securitySocket.Accept();
                }
                catch (Exception e)
                {
                    Console.WriteLine("异常ListenSecurityConnect{0}！", e.Message);
                    OutputDebugLog("异常ListenSecurityConnect");
                }
                lock (endflag)
                {
                    if ((Boolean)endflag)
                        {
                            
                            try
                            {
                                if (myClientSocket != null)
                                {
                                    myClientSocket.Close();
                                    myClientSocket = null;
                                }
                            }
                            catch (Exception e)
                            {
                            }

                            break;
                        }
                }
                if (myClientSocket != null)
                {
                    try
                    {
                        myClientSocket.Receive(buffer);

                        SendCrossdomain(myClientSocket);
                        Console.WriteLine("发送安全文件{0}！", myClientSocket.RemoteEndPoint);
                        OutputDebugLog("发送安全文件");
                    }
                    catch (Exception e)
                    {
                        OutputDebugLog("发送安全文件 错误" + e.Message);
                    }
                    myClientSocket.Close();
                }
            }
        }
        static void ListenClientConnect()
        {
            // Accepts work connections until exitProcess closes serverSocket and sets endflag.
            while (true)
            {
                //阻塞 等待客户端连接
                Socket myClientSocket = null;
                try
                {
                    myClientSocket = serverSocket.Accept();
                }
                catch (Exception e)
                {
                    Console.WriteLine("异常ListenClientConnect{0}！", e.Message);
                    OutputDebugLog("异常ListenClientConnect");
                }
                lock (endflag)
                {
                    if ((Boolean)endflag)
                    {

                        try
                        {
                            if (myClientSocket != null)
                            {
                                myClientSocket.Close();
                                myClientSocket = null;
                            }
                        }
                        catch (Exception e)
                        {
                        }

                        break;
                    }

                }
                if (myClientSocket != null)
                {
                    // Each client gets its own thread running ReceiveMessage. These threads are
                    // foreground threads by default, so they keep the process alive until they end
                    // or Environment.Exit runs.
                    Thread receiveThread = new Thread(new ParameterizedThreadStart(ReceiveMessage));
                    receiveThread.Start(myClientSocket);
                    addComLog("启动一个客户端" + myClientSocket.RemoteEndPoint);
                }
            }
        }
        /// <summary>
        /// 发安全策略文件
        /// </summary>
        /// <param name="myClientSocket"></param>
        private static void SendCrossdomain(Socket myClientSocket)
        {
            // The policy allows any domain, but only on myPort, so a client can open the work
            // socket only after being granted this policy. The XML is sent once as UTF-8 with no
            // terminator byte added.
            string Cross_XML = "<?xml version=\"1.0\"?><cross-domain-policy><site-control permitted-cross-domain-policies=\"all\"/><allow-access-from domain=\"*\" to-ports=\"" + myPort + "\"/></cross-domain-policy>";
            if (myClientSocket != null)
            {
                byte[] buffer = Encoding.UTF8.GetBytes(Cross_XML);
                myClientSocket.Send(buffer);

            }
        }

        /// <summary>
        /// Only calls with isError true produce output: the message gets an "[ERR]" prefix and is
        /// written to the debug log and the console. Any exception from logging is swallowed, so
        /// logging never breaks a connection.
        /// </summary>
        public static void addComLog(String s, Boolean isError=false)
        {
            try
            {
                if (isError)
                {
                    s = "[ERR]  " + s;
                }
                if (isError)
                {
                    OutputDebugLog(s);
                    Console.WriteLine(s);
                }

            }
            catch (Exception e)
            {
            }
        }
       

        /// <summary>
        /// 接收消息
        /// 协议格式：数据长度|命令|参数1|参数2|...|参数n
        /// 数据长度：不包括本身这四个字节
        /// 命令：协议中定义的字符串
        /// 参数：按协议的参数格式
        /// 
        /// 客户端发起请求的实现规则：
        /// 发送一条协议，得到响应协议后，再发下一条。
        /// 只能通过消息头部的长度信息获取到完整的不粘连的协议。
        /// </summary>
        /// <param name="clientSocket"></param>
        private static void ReceiveMessage(object clientSocket)
        {
            // The increment here pairs with the decrement after the loop; every path, including an
            // initialization failure, reaches that decrement, so the count stays balanced.
            lock (runCountLock)
            {
                runCount = (int)runCount + 1;
                addComLog("~~~~~~~~~~~~~~~~~~~~~新连接 当前 runCount:" + runCount);

            }

            //下面三个变量为完成接收一条完整的消息定义的控制变量
            Byte[] buffer = null;
            Socket myClientSocket = null;
            FileLoader req = null;
            // The framing state is packetSize, the number of bytes expected in the current phase
            // (4 for the length header, then the body length), and receivedPacketSize, how many of
            // those bytes are already in buffer starting at index 0.
            int packetSize = 4;//缓冲区长度默认
            int receivedPacketSize = 0;//需要接收的数据长度

            // The policy check applies only to the first data on a connection; after the first
            // normal read, the flag stays true.
            Boolean hasReceivePolicy = false;//有无处理安全策略

            // Holds the remote endpoint text for log lines; a null value marks a failed
            // initialization, and the loop is then skipped.
            String s = "error socket";
            try
            {
                buffer = new Byte[1024]; //数据缓冲区
                myClientSocket = (Socket)clientSocket;

                req = new FileLoader(myClientSocket);

                s = myClientSocket.RemoteEndPoint.ToString();
            }
            catch (Exception e)
            {
                s = null;
                addComLog("ReceiveMessage init error" + e.Message,true);

            }
            while (s != null)
            {
                //服务器对每个客户端 会启用一个线程 

                try
                {
                    //receiveSize返回新收到的数据大小
                    int receiveSize = myClientSocket.Receive(buffer, receivedPacketSize, packetSize - receivedPacketSize, SocketFlags.None);//packetSize-receivedPacketSize表示需要接收的数据长度
                    // The first Receive on a connection asks for 4 bytes, so the policy check
                    // looks at those bytes; after answering, the framing restarts from a fresh
                    // header.
                    if (buffer[0] == '<' && buffer[1] == 'p' && buffer[2] == 'o' && buffer[3] == 'l' &&!hasReceivePolicy)
                    {
                        addComLog("主socket发送安全策略文件" + s);

                        // Reads up to 20 more bytes into buffer so the rest of the policy request
                        // is not taken as the next length header.
                        myClientSocket.Receive(buffer, 20, SocketFlags.None);//去掉？xml协议头
                        SendCrossdomain(myClientSocket);
                        packetSize = 4;
                        receivedPacketSize = 0;
                        hasReceivePolicy = true;
                        continue;
                    }

                    hasReceivePolicy = true;
                    // A Receive may return fewer bytes than requested; the next call continues at
                    // offset receivedPacketSize until the phase is complete.
                    receivedPacketSize += receiveSize;//更新已接收数据大小 

                    //如果 receiveSize控制变量值为0 则代表断开一个连接 并且关闭该连接对应的服务器端的Socket     释放资源
                    if (receiveSize == 0)
                    {
                        addComLog("客户端断开连接 "+s);
                        myClientSocket.Close();
                        // Breaking here leads to the runCount decrement and possibly to the start
                        // of the exit countdown.
                        break;
                    }

                    //消息头部为四字节整数类型, 用来标识 需要接收消息的长度
                    if (packetSize == 4 && receivedPacketSize == 4)
                    {
                        //得到需要接收字节数 存储在 packetSize 变量中
                        packetSize = System.BitConverter.ToInt32(buffer, 0);//从buffer中得到包长度
                        // The length is read in machine byte order, so on a little-endian machine
                        // the bytes 0C 00 00 00 give 12. The body is then read into buffer from
                        // offset 0, and buffer grows only when the body exceeds its current size.
                        // A length of 0 makes the next Receive ask for zero bytes; that call
                        // returns 0, which is handled as a disconnect. A negative length makes
                        // Receive throw, which closes the connection.
                        receivedPacketSize = 0;
                        if (packetSize > buffer.Length)
                            buffer = new Byte[packetSize];
                        continue;
                    }

                    //已接收数据大小小于需要接收的数据大小 则继续接收
                    if (packetSize > receivedPacketSize)
                        continue;

                    //重置数据包大小与当前已接收数据大小 目的是为了 接收下一个数据包
                    int cmdSize = packetSize;
                    // Framing is reset before the command runs, so whatever happens while
                    // dispatching, the next iteration expects a new header.
                    packetSize = 4;
                    receivedPacketSize = 0;

                    //接收的消息
                    String cmd = System.Text.Encoding.UTF8.GetString(buffer, 0, cmdSize);
                    // Arguments cannot contain commas because the text is split on every comma;
                    // for example, "getfile,a.swf,x" gives three fields and matches the getfile
                    // command.
                    string[] cmds = cmd.Split(new char[] { ',' });
                    if (cmds[0] == CMD_GETFILE && cmds.Length == 3)
                    {
                        addComLog(s + "请求加载资源" + cmds[1]);
                        try
                        {

                            // Errors from the file request are logged but do not close the
                            // connection, so the client can send further commands.
                            req.GetFileData(cmds[1], cmds[2]);

                        }
                        catch (Exception e)
                        {
                            addComLog(s + "请求加载资源" + cmds[1]+" error "+e.Message ,true );
                        }
                    }
                    else if (cmds[0] == CMD_INITMD5 && cmds.Length == 2)
                    {
                        String urlMD5File = cmds[1];

                        if (!Program.isLoadedMd5ListFlag)
                        {
                            // A URL containing updatelistwd.res is changed to name
                            // updatelisthash.res instead; a URL without that text is used as it
                            // is. The download runs on this connection's thread, so no further
                            // messages from this client are read until it finishes.
                            string urlMD5List = urlMD5File.Replace("updatelistwd.res", "updatelisthash.res");

                            downloadMD5list(urlMD5List);
                        }
                        
                    }
                    else if (cmds[0] == CMD_DELETEFILE && cmds.Length==2)
                    {
                        string fileName = cmds[1];
                        try
                        {
                            addComLog(s + "请求删除资源" + cmds[1]);

                            // toExePathWithin throws for paths that resolve outside the program
                            // directory, and the exception is logged. File.Delete does not throw
                            // when the file does not exist.
                            System.IO.File.Delete(toExePathWithin( fileName));
                        }
                        catch (Exception e)
                        {
                            addComLog(s + "请求删除资源" + cmds[1] + " error " + e.Message,true );
                        }
                    }
                    else if (cmds[0] == CMD_DELETEPATH && cmds.Length == 2)
                    {
                        string myPath  = cmds[1];
                        try
                        {
                            addComLog(s + " 请求删除目录" + cmds[1]);

                            // The true argument deletes the directory with all its contents.
                            System.IO.Directory.Delete(toExePathWithin(myPath), true);
                        }
                        catch (Exception e)
                        {
                            addComLog(s + "请求删除资源" + cmds[1] + " error " + e.Message,true );
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception that is not handled per command, including Receive errors,
                    // shuts down and closes this connection and ends its loop.
                    addComLog("ReceiveMessage 主循环 error "+e.Message,true);
                    try
                    {
                        myClientSocket.Shutdown(SocketShutdown.Both);

                        myClientSocket.Close();

                    }
                    catch (Exception e0)
                    {
                        
                        addComLog("ReceiveMessage Socket Close error" + e0.Message,true);
                    }
                    break;
                }
            }

            lock (runCountLock)
            {

                    runCount = (int)runCount - 1;
                    addComLog("~~~~~~~~~~~~~~~~~~~~~端口连接 当前 runCount:" + runCount);
                // When the last connection ends, the exit countdown starts with the full interval;
                // a new connection makes checkExitTime_Elapsed stop it instead of exiting.
                if ((int)runCount <= 0)
                {
                    addComLog("[][]启动结束计时 runCount:" + runCount);
                    checkExitTime.Interval = Program.ExitCheckTime;
                    checkExitTime.Start();
                }
            }
        }
        /// <summary>
        /// Deletes a directory tree depth first: an empty directory is deleted at once; otherwise
        /// each subdirectory is processed recursively, then the files are deleted, then the
        /// directory itself.
        /// </summary>
        private void DeleteFiles(string dir)
        {
            DirectoryInfo parentFile = new DirectoryInfo(dir);
            if (parentFile.GetDirectories().Length == 0 && parentFile.GetFiles().Length == 0) { parentFile.Delete(); return; }

            foreach (DirectoryInfo f in parentFile.GetDirectories())
            {
                DeleteFiles(f.FullName);
            }

            foreach (FileInfo f in parentFile.GetFiles())
            {
                f.Delete();
            }
            parentFile.Delete();
        }
        private static int timeGetTime()
        {
            int tick=System.Environment.TickCount;
            // Masking with Int32.MaxValue clears the sign bit so the result is never negative; for
            // example, a TickCount of -1 becomes 2147483647. The values are used only to log
            // elapsed milliseconds.
            return tick & (Int32.MaxValue ); 
        }


        private static void downloadMD5list(string url)
        {
            // The flag is set before the download, so a failed download is never retried during
            // this process.
            Program.isLoadedMd5ListFlag = true;//先锁定死规则 无论是否成功 不在进行这个操作
            
            
            addComLog("!!开始下载版本包：" + url);
            WebClient wc = new WebClient();

            int startTime = timeGetTime();
            byte[] data;
            try
            {
                // A download failure leaves data null; the server map then stays empty, while
                // loading continues with the local file.
                data = wc.DownloadData(url);
            }
            catch (Exception e)
            {
                data = null;
                addComLog("!!下载版本包错误：" + e.Message, true);
            }
            addComLog("!!下载版本包耗时:" + (timeGetTime() - startTime));


            // Both maps are replaced with new, empty synchronized tables before loading. Single
            // operations on them are thread-safe, but enumerating them needs a lock on SyncRoot,
            // as saveCrcListFile does.
            serverMD5Map = Hashtable.Synchronized(new Hashtable());
            localSaveMD5Map = Hashtable.Synchronized(new Hashtable());
            try
            {
                if (File.Exists(toExePath(MD5FILE_NAME)))
                {
                    loadCrcListFile(toExePath(MD5FILE_NAME), localSaveMD5Map);
                }
            }
            catch (Exception e)
            {
                // A damaged local list leaves localSaveMD5Map empty instead of partly filled.
                localSaveMD5Map.Clear();

                addComLog("!!本地版本包解析错误:" + e.Message, true);
            }
            try
            {
                if (data != null && data.Length > 0)
                {
                    loadCrcListByte(data, serverMD5Map);
                }
                
            }
            catch (Exception e)
            {
                data = null;
                // A parse failure, including a duplicate key rejected by Hashtable.Add, leaves the
                // server map empty.
                serverMD5Map.Clear();
 
                addComLog("!!服务器版本包解析错误:" + e.Message,true);
            }
            lock (isMD5Loaded)
            {
                isMD5Loaded = true;
            }

            addComLog("!!加载版本包完成.");
        }
        private static void loadCrcListByte(byte[] data,Hashtable table)
        {
            // The downloaded bytes are copied into a stream and rewound to the start so
            // ZInputStream reads them from the beginning.
            MemoryStream stream = new MemoryStream();
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
            ZInputStream zipStream = new ZInputStream(stream);
            loadCrcListStream(zipStream, table);
            zipStream.Close();

        }
        private static void loadCrcListFile(String inFile,Hashtable table)
        {
            ZInputStream zipStream = null;
            try
            {
                FileStream inputStream = File.Open(inFile, FileMode.Open, FileAccess.Read);
                zipStream = new ZInputStream(inputStream);

                loadCrcListStream(zipStream, table);

            }
            finally
            {

                if (zipStream != null)
                    zipStream.Close();
            }
        }
        /// <summary>
        /// 保存MD5列表 格式同loadCrcListStream：键长度(1字节)|键(UTF8)|值(4字节)
        /// </summary>
        internal static void saveCrcListFile(String outFile, Hashtable table)
        {
            // Entries added through the synchronized wrapper also lock SyncRoot, so holding it
            // here keeps the table from changing while it is enumerated and written.
            lock (table.SyncRoot)
            {
                String tmpFile = outFile + ".tmp";
                using (FileStream fs = new FileStream(tmpFile, FileMode.Create))
                {
                    foreach (DictionaryEntry entry in table)
                    {
                        byte[] key = Encoding.UTF8.GetBytes((String)entry.Key);
                        // Each record is a 1-byte key length, the UTF-8 key, and a 4-byte value.
                        // For example, the key "a.swf" takes 5 bytes, so its record is 1+5+4 = 10
                        // bytes. The format requires every key to encode to at most 255 bytes, and
                        // every value must be a boxed uint or the cast throws.
                        fs.WriteByte((byte)key.Length);
                        fs.Write(key, 0, key.Length);
                        fs.Write(BitConverter.GetBytes((uint)entry.Value), 0, 4);
                    }
                }
                // The raw records are first written to a .tmp file, then compressed into outFile,
                // which is created or overwritten; after that the temporary file is removed.
                compressFile(tmpFile, outFile);
                File.Delete(tmpFile);
            }
        }
        private static void loadCrcListStream(ZInputStream inZStream,Hashtable table)
        {
            // The table is cleared first so that it holds only this stream's entries; a duplicate
            // key makes Add throw, and the callers then clear the table again.
            table.Clear();
            int b;
            MemoryStream tmpTable = new MemoryStream();//数据区交换
            if (true)
            {
                int startTime = timeGetTime();
                // Decompressed data is read one byte at a time until Read returns -1.
                while ((b = inZStream.Read()) != -1)
                {
                    tmpTable.WriteByte((byte)b);
                }
                // The array size comes from inZStream.TotalOut and the array is filled from
                // tmpTable, so only the first TotalOut bytes collected are parsed.
                byte[] buffer2 = new byte[inZStream.TotalOut];
                tmpTable.Position = 0;
                tmpTable.Read(buffer2, 0, buffer2.Length);
                MemoryStream tmpTable2 = new MemoryStream(buffer2);
                int startTime2 = timeGetTime();
                addComLog("!!解压耗时1:" + (startTime2 - startTime));
                tmpTable2.Position = 0;
            
                //表区解压
                int startTime3 = timeGetTime();
                byte[] bufferTable = new byte[1024];
                int keyLen;
                string key;
                uint value;
                while (tmpTable2.Position < tmpTable2.Length)
                {
                    keyLen = tmpTable2.ReadByte();
                    // A key length is at most 255, so it always fits in the 1024-byte buffer,
                    // which is reused for both the key and the 4-byte value.
                    tmpTable2.Read(bufferTable, 0, keyLen);
                    key = System.Text.Encoding.UTF8.GetString( bufferTable, 0, keyLen);
                    tmpTable2.Read(bufferTable, 0, 4);
                    // Values are read in machine byte order, matching how saveCrcListFile writes
                    // them with BitConverter.GetBytes.
                    value =System.BitConverter.ToUInt32(bufferTable, 0);
                    table.Add(key, value);
                }
                int startTime4 = timeGetTime();
                addComLog("!!解压耗时2:" + (startTime4 - startTime3));
            }
        }
        public static void  CopyStream(Stream input, Stream output)
        {
            // Copies the input in chunks of up to 2000 bytes until Read returns 0, then flushes
            // the output.
            byte[] buffer = new byte[2000];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
            output.Flush();
        }
        private static void compressFile(string inFile,string outFile)
        {
            FileStream fs2 = new FileStream(inFile, FileMode.Open);
            FileStream fs = new FileStream(outFile, FileMode.Create);
            // The output is compressed by ZOutputStream; the -1 is passed to it unchanged.
            ZOutputStream outStream = new ZOutputStream(fs,-1);

            try
            {
                CopyStream(fs2, outStream);
            }
            finally
            {
                // outStream is closed before fs, so whatever it still holds is written while the
                // file is still open.
                outStream.Close();
                fs.Close();
                fs2.Close();

            }
        }
        public static void OutputDebugLog(string info)
        {
//开启了线程访问 所以加锁
            lock (logLock)
            {
                // The file is opened in append mode and closed on every call, so each line is on
                // disk before the lock is released. Exceptions are not caught here; callers that
                // go through addComLog swallow them.
                using (StreamWriter sw = new StreamWriter( toExePath( "debugLog.txt"), true))//true表示不覆盖，在文件后续写
                {
                    info = DateTime.Now.ToLongTimeString() + "  " + info;//添加时间
                    sw.WriteLine(info);
                }

            }

            
        }
    }
}
