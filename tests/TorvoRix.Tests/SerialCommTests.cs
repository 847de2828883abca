/*
 * Tests SerialComm against a pseudo-terminal opened through libc calls. Each test instance creates
 * a master, connects SerialComm to the slave at 9600 baud with a 500 ms read timeout, and closes
 * both in Dispose. Bytes written at the master must come out of Receive, and bytes from Send are
 * read back at the master.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TorvoRix;
using Xunit;

namespace TorvoRix.Tests
{
    // Each case opens a real pseudo-terminal pair: SerialComm opens the slave's path, the test
    // plays the press controller at the master.
    public class SerialCommTests : IDisposable
    {
        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int close(int fd);

        /// <summary>
        /// O_RDWR (0x2) combined with O_NOCTTY (0x100), as Linux defines them: the master can be
        /// read and written but never becomes the controlling terminal.
        /// </summary>
        private const int O_RDWR_NOCTTY = 0x2 | 0x100;
        private readonly int master;
        private readonly string slavePath;
        private readonly SerialComm comm = new SerialComm();

        public SerialCommTests()
        {
            // grantpt and unlockpt must run before Connect, because the slave cannot be opened
            // while it is locked; ptsname then gives the slave's path.
            master = posix_openpt(O_RDWR_NOCTTY);
            grantpt(master);
            unlockpt(master);
            slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            comm.Connect(slavePath, 9600, 500);
        }

        public void Dispose()
        {
            comm.Close();
            close(master);
        }

        private void WriteMaster(params byte[] data)
        {
            write(master, data, (IntPtr)data.Length);
        }

        /// <summary>
        /// Reads the master one byte at a time on a worker task; if count bytes have not arrived
        /// within 2000 ms, Assert.Same fails the test.
        /// </summary>
        private async Task<byte[]> ReadMaster(int count)
        {
            byte[] data = new byte[count];
            Task reader = Task.Run(() =>
            {
                for (int got = 0; got < count; )
                {
                    byte[] one = new byte[1];
                    if ((long)read(master, one, (IntPtr)1) == 1)
                    {
                        data[got++] = one[0];
                    }
                }
            });
            Assert.Same(reader, await Task.WhenAny(reader, Task.Delay(2000)));
            return data;
        }

        [Fact]
        public async Task Receive_returns_one_packet_whole_or_in_parts()
        {
            // Prefilled with 0xFF so the asserts show that every byte was overwritten; in this
            // first step the whole packet is waiting before Receive starts.
            byte[] buffer = { 0xFF, 0xFF, 0xFF, 0xFF };
            WriteMaster(0, 1, 0, 0);
            Assert.Equal(4, comm.Receive(buffer, 4));
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, buffer);

            // Two bytes arrive first and two more follow 100 ms later, so Receive must keep
            // reading with about 400 ms of its 500 ms left to return 4.
            Task<int> receive = Task.Run(() => comm.Receive(buffer, 4));
            WriteMaster(0, 0);
            Thread.Sleep(100);
            WriteMaster(0, 2);
            Assert.Equal(4, await receive);
            Assert.Equal(new byte[] { 0, 0, 0, 2 }, buffer);
        }

        [Fact]
        public async Task Send_reaches_the_master()
        {
            // Only length bytes are sent, so the 9 is dropped and the master sees 0, 1, 1.
            comm.Send(new byte[] { 0, 1, 9 }, 2);
            comm.Send(new byte[] { 1 }, 1);

            Assert.Equal(new byte[] { 0, 1, 1 }, await ReadMaster(3));
        }

        [Fact]
        public async Task Receive_returns_0_when_nothing_comes_within_the_timeout()
        {
            // Nothing is written, so Receive should return 0 after its 500 ms timeout, well within
            // the 5000 ms limit.
            Task<int> receive = Task.Run(() => comm.Receive(new byte[4], 4));

            Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
            Assert.Equal(0, await receive);
        }

        [Fact]
        public void Connect_to_a_missing_port_leaves_it_closed_without_throwing()
        {
            SerialComm missing = new SerialComm();
            // The open fails inside Connect and is only logged; Receive then returns 0 through its
            // IsOpen check.
            missing.Connect("/dev/no-such-port", 9600, 500);

            Assert.False(missing.IsOpen());
            Assert.Equal(0, missing.Receive(new byte[4], 4));
        }

        [Fact]
        public async Task Connect_on_the_open_port_reopens_it()
        {
            Assert.True(comm.IsOpen());
            // Connect first closes the open port and then opens the same slave again; the send and
            // receive that follow show the new port works.
            comm.Connect(slavePath, 9600, 500);

            Assert.True(comm.IsOpen());
            comm.Send(new byte[] { 1 }, 1);
            Assert.Equal(new byte[] { 1 }, await ReadMaster(1));
            WriteMaster(4, 0, 0, 0);
            byte[] buffer = new byte[4];
            Assert.Equal(4, comm.Receive(buffer, 4));
            Assert.Equal(new byte[] { 4, 0, 0, 0 }, buffer);
        }
    }
}
