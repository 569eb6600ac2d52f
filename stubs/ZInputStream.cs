// 替身：代替 zlib 的 C# 移植库中的 ZInputStream 类(该库无可用的包)，只有 Program 调用的成员。
// 读入 zlib 格式(RFC 1950：2字节头、deflate 数据、4字节 Adler-32)，由 System.IO.Compression.DeflateStream 解压。
using System;
using System.IO;
using System.IO.Compression;

namespace dcjhelper
{
    public class ZInputStream
    {
        private Stream baseStream;
        private DeflateStream inflater;
        private byte[] buffer = new byte[4096];
        private int bufferPos = 0;
        private int bufferLen = 0;
        private long totalOut = 0;

        public ZInputStream(Stream input)
        {
            baseStream = input;
            int cmf = input.ReadByte();
            int flg = input.ReadByte();
            if (flg < 0 || (cmf & 0x0f) != 8 || (cmf * 256 + flg) % 31 != 0)
            {
                throw new IOException("zlib 头错误");
            }
            inflater = new DeflateStream(input, CompressionMode.Decompress, true);
        }

        /// <summary>
        /// 已解压的字节数
        /// </summary>
        public long TotalOut
        {
            get { return totalOut; }
        }

        /// <summary>
        /// 读一个解压后的字节 结束时返回-1
        /// </summary>
        public int Read()
        {
            if (bufferPos == bufferLen)
            {
                bufferPos = 0;
                // The Adler-32 trailer is never read or compared here, unlike zlib's inflate,
                // which fails the stream when the checksum does not match.
                bufferLen = inflater.Read(buffer, 0, buffer.Length);
                if (bufferLen == 0)
                {
                    return -1;
                }
            }
            totalOut++;
            return buffer[bufferPos++];
        }

        public void Close()
        {
            inflater.Close();
            baseStream.Close();
        }
    }
}
