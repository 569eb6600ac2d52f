// 替身：代替 zlib 的 C# 移植库中的 ZOutputStream 类(该库无可用的包)，只有 Program 调用的成员。
// 写出 zlib 格式(RFC 1950)：2字节头、System.IO.Compression.DeflateStream 压缩的数据、关闭时写大端 Adler-32(src/Adler32.cs)。
using System;
using System.IO;
using System.IO.Compression;

namespace dcjhelper
{
    public class ZOutputStream : Stream
    {
        private Stream baseStream;
        private DeflateStream deflater;
        private Adler32 adler = new Adler32();
        private long checksum = 1;

        /// <param name="level">压缩级别 -1为默认级别 0为不压缩</param>
        public ZOutputStream(Stream output, int level)
        {
            baseStream = output;
            baseStream.WriteByte(0x78);
            baseStream.WriteByte(level == 0 ? (byte)0x01 : (byte)0x9C);
            // Every level except 0 becomes Optimal here, always with header byte 0x9C. zlib's
            // ZOutputStream passes the level through to deflate, which also sets the header's
            // level bits.
            deflater = new DeflateStream(output, level == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal, true);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            checksum = adler.adler32(checksum, buffer, offset, count);
            deflater.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            deflater.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && deflater != null)
            {
                deflater.Close();
                deflater = null;
                baseStream.Write(new byte[] { (byte)(checksum >> 24), (byte)(checksum >> 16), (byte)(checksum >> 8), (byte)checksum }, 0, 4);
                baseStream.Close();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
