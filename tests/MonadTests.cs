/*
 * Tests the Monad driver over a virtual serial cable. The driver opens one end, and each test
 * plays the device on the other: it reads the exact frame the driver writes and writes back
 * hand-made replies. Send turns the driver's callback into a task, and Result waits on it.
 * ReadFrame and Reply move hex text over the cable. Some tests call ParseReceived and OnReceived
 * directly to feed replies in without the cable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using DeviceBus;
using Xunit;

namespace DeviceDriver.Tests
{
    /// <summary>
    /// A virtual serial cable: two linked pseudo-terminals made by socat in a temporary folder.
    /// </summary>
    public class SerialCable : IDisposable
    {
        public string Dir = Directory.CreateTempSubdirectory().FullName;
        private Process socat;

        public SerialCable()
        {
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Dir}/A pty,raw,echo=0,link={Dir}/B");
            // Waits up to 100 × 50 ms, which is five seconds, for socat to create both links, and
            // goes on without failing if they never appear.
            for (int i = 0; i < 100 && !(File.Exists(Dir + "/A") && File.Exists(Dir + "/B")); i++)
                Thread.Sleep(50);
        }
        public void Dispose()
        {
            socat.Kill();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Monad connects to end A of the cable; the test plays the device on end B.
    /// </summary>
    public class MonadTests : IClassFixture<SerialCable>, IDisposable
    {
        private const string GetTempFrame = "5A 02 02 10 00 03 01 01 06 3C F2";
        /// <summary>
        /// Bytes 10–11 hold 0x30D4 = 12500, which decodes as 12500 / 100 − 100 = 25.00 °C.
        /// </summary>
        private const string Reply25 = "5A 02 02 10 00 05 00 01 01 06 30 D4 08 22";
        private string connectstr;
        private Monad monad = Monad.CreateInstance();
        private SerialPort device;
        private bufdata buf = new bufdata();
        /// <summary>
        /// Counts every callback from Send, so a test can check that one command is answered
        /// exactly once.
        /// </summary>
        private int callbacks = 0;

        public MonadTests(SerialCable cable)
        {
            connectstr = cable.Dir + "/A,9600,None,1";
            device = new SerialPort(cable.Dir + "/B", 9600, Parity.None);
            device.ReadTimeout = 5000;
            device.Open();
            // Drops bytes an earlier test left on the cable, which all tests in this class share.
            device.DiscardInBuffer();
        }
        public void Dispose()
        {
            if (monad.isConnected())
                monad.Disconnect();
            device.Close();
        }

        private Task<(int, string)> Send(string word, string paras)
        {
            var done = new TaskCompletionSource<(int, string)>();
            // TrySetResult keeps a second callback from throwing, and the callbacks counter still
            // records it.
            monad.Send(1, word, paras, (hash, result, message) => { callbacks++; done.TrySetResult((result, message)); }, buf);
            return done.Task;
        }
        private static (int, string) Result(Task<(int, string)> reply)
        {
            Assert.True(reply.Wait(5000), "no callback");
            return reply.Result;
        }
        private string ReadFrame(int length)
        {
            byte[] frame = new byte[length];
            // Read may return fewer bytes than asked for, so the loop runs until the whole frame
            // is in; the five-second ReadTimeout turns a missing frame into an exception.
            for (int n = 0; n < length; )
                n += device.Read(frame, n, length - n);
            return RS232Bus.byte2str(frame);
        }
        private void Reply(string hex)
        {
            byte[] data = Convert.FromHexString(hex.Replace(" ", ""));
            device.Write(data, 0, data.Length);
        }
        private int RunGetTemp()
        {
            var reply = Send("gettemp", "");
            Assert.Equal(GetTempFrame, ReadFrame(11));
            Reply(Reply25);
            return Result(reply).Item1;
        }

        [Fact]
        public void Connect()
        {
            Assert.True(monad.Connect(connectstr));
            Assert.True(monad.isConnected());
            // A second Connect with device address 2 on the already connected driver must fail,
            // and so must a port that does not exist.
            Assert.False(monad.Connect(connectstr.Replace(",1", ",2")));
            Assert.False(Monad.CreateInstance().Connect("/nonexistent/ttyMonad,9600,None,1"));
        }

        [Fact]
        public void ConnectAgainAfterDisconnectAndReconnect()
        {
            Assert.True(monad.Connect(connectstr));
            Assert.True(monad.Disconnect());
            Assert.True(monad.Connect(connectstr));
            Assert.Equal(0, RunGetTemp());
            Assert.True(monad.Reconnect());
            Assert.Equal(0, RunGetTemp());
        }

        [Fact]
        public void GetTemp()
        {
            Assert.True(monad.Connect(connectstr));
            Assert.Equal(0, RunGetTemp());
            Assert.Equal("25.00", buf.Val);
        }

        [Fact]
        public void SetTemp()
        {
            Assert.True(monad.Connect(connectstr));
            var reply = Send("settemp", "37 start");
            // 0xB584 has the low 15 bits 0x3584 = 13700 = (37 + 100) × 100; the reply carries
            // 0x3584 without the top bit.
            Assert.Equal("5A 02 02 11 00 05 01 01 1A B5 84 EE 33", ReadFrame(13));
            Reply("5A 02 02 11 00 05 00 01 01 1A 35 84 32 ED");
            Assert.Equal(0, Result(reply).Item1);
            Assert.Equal("37.00", buf.Val);

            // Setpoint 500 must come back with result 2, and the sleep gives any frame written
            // anyway time to reach the device before the check.
            Assert.Equal(2, Result(Send("settemp", "500")).Item1);
            Thread.Sleep(200);
            Assert.Equal(0, device.BytesToRead);
        }

        [Theory]
        [InlineData("read")]
        [InlineData("write")]
        public void ReadAndWrite(string word)
        {
            Assert.True(monad.Connect(connectstr));
            var reply = Send(word, "");
            // Both words give the same 6-byte frame, with command byte 0 at index 3.
            Assert.Equal("5A 02 02 00 78 B2", ReadFrame(6));
            Reply(Reply25);
            Assert.Equal(0, Result(reply).Item1);
        }

        [Fact]
        public void UnknownWord()
        {
            // Even without Connect, a word the driver cannot parse is reported through the
            // callback with result 2.
            var (result, message) = Result(Send("heat", "37"));
            Assert.Equal(2, result);
            Assert.StartsWith("Failed to parse command:", message);
        }

        /// <summary>
        /// Row one is Reply25 with its two CRC bytes swapped, the next four set the status byte at
        /// index 6 to 1–4, and the last two carry the values 0x8000 and 0xFFFF; none may write
        /// buf.Val.
        /// </summary>
        [Theory]
        [InlineData("5A 02 02 10 00 05 00 01 01 06 30 D4 22 08", "Response CRC error")]
        [InlineData("5A 02 02 10 00 05 01 01 01 06 30 D4 D9 23", "Monad:execute error.")]
        [InlineData("5A 02 02 10 00 05 02 01 01 06 30 D4 EA 23", "Monad:time out.")]
        [InlineData("5A 02 02 10 00 05 03 01 01 06 30 D4 3B 22", "Monad:out of memory.")]
        [InlineData("5A 02 02 10 00 05 04 01 01 06 30 D4 8C 23", "Monad:system is busy.")]
        [InlineData("5A 02 02 10 00 05 00 01 01 06 80 00 97 57", "Monad:get temperature error.")]
        [InlineData("5A 02 02 11 00 05 00 01 01 1A FF FF B1 FB", "Monad:set temperature error.")]
        public void ParseReceivedErrors(string reply, string expected)
        {
            byte[] data = Convert.FromHexString(reply.Replace(" ", ""));
            Assert.Equal(RS232CmdState.RS232_MONAD_ERROR, monad.ParseReceived(data, RS232CmdState.RS232_RESPONSED, ref buf, out string message));
            Assert.Equal(expected, message);
            Assert.Null(buf.Val);
        }

        [Theory]
        [InlineData(14)]
        [InlineData(3)]
        public void ReceivedWithBusError(int length)
        {
            Assert.True(monad.Connect(connectstr));
            var reply = Send("gettemp", "");
            ReadFrame(11);
            // Feeds the whole reply, or just its first 3 bytes, flagged as a bus error; the answer
            // must be an error, and the RunGetTemp that follows shows the driver still takes
            // commands.
            monad.OnReceived(Convert.FromHexString(Reply25.Replace(" ", ""))[..length], RS232CmdState.RS232_ERROR);
            var (result, message) = Result(reply);
            Assert.Equal(2, result);
            Assert.StartsWith("Error to send command.", message);
            Assert.Equal(0, RunGetTemp());
        }

        [Fact]
        public void ReplyInTwoChunksGivesOneCallback()
        {
            Assert.True(monad.Connect(connectstr));
            var reply = Send("gettemp", "");
            ReadFrame(11);
            // Substring(0, 20) is the first 7 bytes, 5A through 00; Substring(21) skips the space
            // and sends the other 7.
            Reply(Reply25.Substring(0, 20));
            Thread.Sleep(200);
            Reply(Reply25.Substring(21));
            Assert.Equal(0, Result(reply).Item1);
            Thread.Sleep(200);
            Assert.Equal(1, callbacks);
            Assert.Equal("25.00", buf.Val);
        }
    }
}
