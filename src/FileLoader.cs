/*
 * Answers one client's resource request by reading the local copy when its recorded hash equals
 * the server's hash, and otherwise downloading it over HTTP, writing it to disk and recording the
 * new hash; in both cases it sends the bytes back over the socket as a 4-byte length followed by
 * the data.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace dcjhelper
{
    /// <summary>
    /// 为一个客户端加载资源文件
    /// </summary>
    public class FileLoader
    {
        private Socket clientSocket;

        public FileLoader(Socket clientSocket)
        {
            this.clientSocket = clientSocket;
        }

        /// <summary>
        /// 取文件数据 本地版本与服务器版本一致时读本地文件 否则下载并存到本地
        /// 回复：数据长度(4字节)|数据
        /// </summary>
        /// <param name="url">资源地址</param>
        /// <param name="fileName">程序目录下的文件名 也是MD5列表中的键</param>
        public void GetFileData(String url, String fileName)
        {
            String localPath = Program.toExePathWithin(fileName);
            object serverValue = null;
            // Until the server hash list has been loaded, serverValue stays null, which forces a
            // download and leaves the local list unchanged.
            if ((Boolean)Program.isMD5Loaded)
            {
                serverValue = Program.serverMD5Map[fileName];
            }

            byte[] data;
            if (serverValue != null && serverValue.Equals(Program.localSaveMD5Map[fileName]) && File.Exists(localPath))
            {
                data = File.ReadAllBytes(localPath);
            }
            else
            {
                using (WebClient wc = new WebClient())
                {
                    // If the download throws, the method leaves before writing the file or sending
                    // anything, so the client gets no bytes for this request.
                    data = wc.DownloadData(url);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                File.WriteAllBytes(localPath, data);
                if (serverValue != null)
                {
                    Program.localSaveMD5Map[fileName] = serverValue;
                    // The local list is saved after each changed entry, so it holds every hash
                    // recorded so far.
                    Program.saveCrcListFile(Program.toExePath(Program.MD5FILE_NAME), Program.localSaveMD5Map);
                }
            }

            // BitConverter uses the host byte order, so the length prefix is little-endian on
            // usual machines.
            clientSocket.Send(BitConverter.GetBytes(data.Length));
            clientSocket.Send(data);
        }
    }
}
