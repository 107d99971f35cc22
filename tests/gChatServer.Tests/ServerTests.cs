/*
 * Runs the built server as a separate process and checks its replies end to end. The constructor
 * writes two PNG files whose bytes are short ASCII strings, starts the server on them and waits
 * for its two startup lines. Connect retries until the listener accepts, and Send writes one raw
 * message and reads a 4-byte big-endian length followed by that many bytes. Dispose kills the
 * process and deletes the temporary directory, and xUnit builds a new instance per test, so every
 * test gets a fresh server and slide show.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace gChatServer.Tests
{
    /* Each test starts gChatServer.exe under mono, in a directory of its own with a presentation of two slides,
       and talks to it on 127.0.0.1:8001 as the Android client does */
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// The bytes need not form a real image: Slide.Export copies each PNG unchanged, so a reply
        /// is compared byte for byte with these arrays to tell which slide it shows.
        /// </summary>
        private static readonly byte[] slide1 = Encoding.ASCII.GetBytes("first slide");
        private static readonly byte[] slide2 = Encoding.ASCII.GetBytes("second");
        private readonly string dir = Directory.CreateTempSubdirectory("gChatServer").FullName;
        private Process server;

        public ServerTests()
        {
            string slides = Directory.CreateDirectory(Path.Combine(dir, "slides")).FullName;
            File.WriteAllBytes(Path.Combine(slides, "1.png"), slide1);
            File.WriteAllBytes(Path.Combine(slides, "2.png"), slide2);
            server = Start(slides);
        }

        private Process Start(string slides)
        {
            // The path climbs five levels from the test output directory to the server's Debug
            // net48 build, so that build must exist before the tests run.
            string exe = Path.Combine(AppContext.BaseDirectory, "../../../../../src/gChatServer/gChatServer/bin/Debug/net48/gChatServer.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", exe) { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.Environment["POWERPOINT_SLIDES"] = slides;
            Process process = Process.Start(start);
            // Reading these two lines synchronously makes Start return only once the server says
            // it listens.
            Assert.EndsWith(":8001", process.StandardOutput.ReadLine());
            Assert.Equal("Server is listening...", process.StandardOutput.ReadLine());
            // Later output keeps being drained so the redirected pipe does not fill while the
            // server runs.
            process.StandardOutput.ReadToEndAsync();
            return process;
        }

        public void Dispose()
        {
            // The process is stopped and awaited before its working directory is deleted.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(dir, true);
        }

        private static TcpClient Connect()
        {
            for (int tries = 1; ; tries++)
            {
                try
                {
                    // The 10-second receive timeout makes a silent server fail the read instead of
                    // hanging the test.
                    return new TcpClient("127.0.0.1", 8001) { ReceiveTimeout = 10000 };
                }
                catch (SocketException) when (tries < 50)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /* Sends a message; the reply's thumbnail, or null for -1 */
        private static byte[] Send(TcpClient client, string message)
        {
            NetworkStream stream = client.GetStream();
            // Each call waits for exactly one reply, even for two-letter messages such as "RR" or
            // "SS".
            stream.Write(Encoding.UTF8.GetBytes(message));
            byte[] length = new byte[4];
            stream.ReadExactly(length);
            // Turns the big-endian prefix into the little-endian order BitConverter expects on a
            // little-endian machine: 00 00 00 0B gives 11, the length of "first slide".
            Array.Reverse(length);
            int size = BitConverter.ToInt32(length);
            if (size == -1)
            {
                return null;
            }
            byte[] thumb = new byte[size];
            stream.ReadExactly(thumb);
            return thumb;
        }

        [Fact]
        public void AnyMessageIsAnsweredWithTheCurrentSlide()
        {
            using TcpClient client = Connect();
            Assert.Equal(slide1, Send(client, "X\n"));
            /* No show runs: the arrows send no key */
            Assert.Equal(slide1, Send(client, "R\n"));
            Assert.Equal(slide1, Send(client, "LL"));
            /* With no presentation open there is no slide: -1 */
            server.Kill();
            server.WaitForExit();
            // A folder that doesn't exist leaves Application with no presentation, so
            // ActivePresentation throws and every reply is -1.
            server = Start(Path.Combine(dir, "none"));
            using TcpClient alone = Connect();
            Assert.Null(Send(alone, "X\n"));
            Assert.Null(Send(alone, "S\n"));
        }

        [Fact]
        public void SStartsTheShowAndASecondSEndsIt()
        {
            using TcpClient client = Connect();
            Assert.Equal(slide1, Send(client, "S\n"));
            Assert.Equal(slide2, Send(client, "RR"));
            Assert.Equal(slide1, Send(client, "SS"));
            Assert.Equal(slide1, Send(client, "R\n"));
        }

        [Fact]
        public void QEndsTheRunningShow()
        {
            using TcpClient client = Connect();
            Send(client, "S\n");
            Assert.Equal(slide2, Send(client, "R\n"));
            Assert.Equal(slide1, Send(client, "Q\n"));
            Assert.Equal(slide1, Send(client, "R\n"));
        }

        [Fact]
        public void ArrowsMoveTheShowUpToItsEndAndBack()
        {
            using TcpClient client = Connect();
            Send(client, "S\n");
            Assert.Equal(slide1, Send(client, "L\n"));
            Assert.Equal(slide2, Send(client, "R\n"));
            // With two slides, position 3 is the end screen: no slide, so -1.
            Assert.Null(Send(client, "R\n"));
            Assert.Equal(slide2, Send(client, "L\n"));
            Assert.Equal(slide1, Send(client, "L\n"));
            Assert.Equal(slide2, Send(client, "R\n"));
            Assert.Null(Send(client, "R\n"));
            /* Past its end screen the show ends; S then finds it ended, and the next S starts it again */
            Assert.Equal(slide1, Send(client, "R\n"));
            Assert.Equal(slide1, Send(client, "S\n"));
            Assert.Equal(slide1, Send(client, "S\n"));
            Assert.Equal(slide2, Send(client, "R\n"));
        }

        [Fact]
        public void ASecondClientIsServedAfterTheFirstDisconnects()
        {
            using (TcpClient first = Connect())
            {
                Assert.Equal(slide1, Send(first, "X\n"));
            }
            /* A connection that resets ends only its own thread */
            using (TcpClient reset = Connect())
            {
                Assert.Equal(slide1, Send(reset, "X\n"));
                reset.Client.Close(0);
            }
            // False means the server was still running a second after the reset.
            Assert.False(server.WaitForExit(1000));
            using TcpClient second = Connect();
            Assert.Equal(slide1, Send(second, "X\n"));
        }
    }
}
