/*
 * Runs a TCP server on port 8001 that lets network clients drive a running PowerPoint instance
 * through COM. Main hides the console window, creates the PowerPoint Application and starts a
 * listener thread, which starts one thread per accepted client. Each client thread reads short
 * text commands and turns them into simulated arrow-key presses or into starting and exiting the
 * slide show. After every message it replies with either -1 or a big-endian length followed by a
 * PNG thumbnail of the current slide. The static flags, the Application and the show window are
 * shared by all client threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using Microsoft.Office;
using Microsoft.Office.Interop.PowerPoint;

namespace gChatServer
{
    class Program
    {
        public static int totle = 1;
        public static String fileName;

        public static bool isFileOpen = false;
        public static bool isClientOnline = false;
        /// <summary>
        /// Set by getSlideIndex on every call: true when the index came from a slide-show window.
        /// It gates the L and R key commands.
        /// </summary>
        public static bool isShow = false;
        /// <summary>
        /// Chooses whether the S command starts or exits the show. Each new connection resets it to
        /// false.
        /// </summary>
        public static bool isPlaying = false;

        public static List<string> titles = new List<string>();
        public static List<string> notes = new List<string>();

        /// <summary>
        /// Created once in Main before the listener thread starts, so client threads never see it
        /// unset.
        /// </summary>
        public static Application pptApplication;
        public static Presentation pptPresentation;
        /// <summary>
        /// Set when S starts a show. S and Q later call Exit on it.
        /// </summary>
        public static SlideShowWindow show;

        /// <summary>
        /// Incremented per connection and decremented on an orderly disconnect. Only the log uses
        /// it.
        /// </summary>
        private static int counter = 0;
        /// <summary>
        /// Values are the Win32 virtual-key codes for the left and right arrows, the same codes
        /// HandleClientComm passes to keybd_event.
        /// </summary>
        private Dictionary<string, byte> keypacket = new Dictionary<string, byte>()
        {
            { "left" , 0x25 }, { "right" , 0x27 }
        };

        /* Port 연결 */
        private static TcpListener listener;
        private static Thread listenThread;

        /// <summary>
        /// FindWindow locates the console by its title so ShowWindow can hide it. keybd_event
        /// synthesizes key presses for whatever window has focus.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern uint keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

        static void Main(string[] args)
        {
            // The title must be set before FindWindow searches for a window with exactly this
            // title.
            Console.Title = "gChat Server";
            /* Server IP, PORT */
            IPAddress im = IPAddress.Parse(getLocalIP());
            // Used only in the startup message. The listener itself binds to every interface.
            IPEndPoint ip = new IPEndPoint(im, 8001);

            /* TcpListener 객체 초기화*/
            listener = new TcpListener(IPAddress.Any, 8001);

            /* Start */
            Console.WriteLine("gChatServer started: {0}", ip.ToString());
            Console.WriteLine("Server is listening...");
            listener.Start();
            IntPtr hWnd = FindWindow(null, Console.Title);
            if (hWnd != IntPtr.Zero)
            {
                // nCmdShow 0 is SW_HIDE, so the server keeps running with no visible window.
                ShowWindow(hWnd, 0);
            }

            pptApplication = new Application();


            /* 연결 쓰레드 생성 */
            startServer();
        }
        /* Server IP */
        private static string getLocalIP()
        {
            // If the host has no IPv4 address this stays null, and IPAddress.Parse in Main then
            // throws.
            string localIP = null;
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                // Keeps overwriting, so the last IPv4 address in the list wins.
                if (ip.AddressFamily.ToString() == "InterNetwork")
                {
                    localIP = ip.ToString();
                }

            }
            return localIP;
        }

        private static void startServer()
        {
            // A foreground thread, so the process stays alive after Main returns.
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
        }

        private static void stopServer()
        {
            // Stops accepting connections, then blocks on Console.Read until input arrives.
            listener.Stop();
            Console.WriteLine("Listening is stopped");
            Console.WriteLine("Server is shutting down...");
            Console.Read();
        }

        /* 연결 thread */
        private static void ListenForClients()
        {
            // Blocks in AcceptTcpClient and hands each connection to its own thread, passing the
            // TcpClient as the parameter.
            while (true)
            {
                /* Client 연결 생성 */
                TcpClient client = listener.AcceptTcpClient();

                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                Console.WriteLine("Thread Start");
                clientThread.Start(client);
            }
        }

        /* ThumNail 보내기 */
        private static byte[] getThumb(Object client, int i)
        {
            // Exports slide i to C:\Thumb\i.png, sends the file length first, then returns the
            // bytes for the caller to send. On any failure it sends -1 and returns an empty array,
            // so the client receives only the -1.
            try
            {
                Presentation pptPresentation = pptApplication.ActivePresentation;
                /* presentation is open ? */
                if (pptPresentation != null)
                {
                    string path = "C:\\Thumb\\" + i + ".png";
                    // Slides is 1-based, so an index of 0 from a failed getSlideIndex throws here
                    // and falls into the -1 path.
                    pptPresentation.Slides[i].Export(path, "PNG", 256, 256);

                    FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
                    sendInt(client, (int)fileStream.Length);
                    byte[] buffer = new byte[fileStream.Length];
                    fileStream.Read(buffer, 0, (int)fileStream.Length);
                    fileStream.Close();

                    return buffer;

                }

                else
                {
                    Console.WriteLine("Active Presentation is nothing");
                    sendError(client);
                    return new byte[0];
                }
            }
            catch (Exception e)
            {
                sendError(client);
                return new byte[0];
            }

        }
        /* ppt 장수 */
        private static int getSlideTotalIndex()
        {
            // Returns 0 when reading ActivePresentation or its slide count throws, for example
            // when no presentation is open.
            int index = 0;
            Presentation pptPresentation;
            try
            {
                pptPresentation = pptApplication.ActivePresentation;
                if (pptPresentation != null)
                {
                    index = pptPresentation.Slides.Count;
                }
            }
            catch
            {
                Console.WriteLine("ppt does't execute!! ");
            }
            return index;
        }
        /* P.P.T 상대 인덱스 */
        private static int getSlideIndex()
        {
            // First tries the slide selected in the editing window. If that throws, it falls back
            // to the first slide-show window's position. Calling it overwrites isShow, and it
            // returns 0 if both lookups fail.
            int index = 0;
            try
            {
                index = pptApplication.ActiveWindow.Selection.SlideRange.SlideNumber;
                isShow = false;
                Console.WriteLine("getSlideIndex() : " + index + " boolean" + isShow);
            }
            catch
            {
                try
                {
                    index = pptApplication.SlideShowWindows[1].View.CurrentShowPosition;
                    isShow = true;
                    Console.WriteLine("getSlideIndex() : " + index + " boolean" + isShow);
                }
                catch
                {
                    isShow = false;
                }
            }
            return index;

        }
        public static string getNote(Slide slide)
        {
            try
            {

                // Notes shapes are 1-based, so the loop runs from Count down to 1. It returns the
                // text of the first body placeholder found from the end, or null if there is none
                // or an error occurs.
                for (int i = slide.NotesPage.Shapes.Count; i > 0; i--)
                {
                    Shape shape = slide.NotesPage.Shapes[i];
                    if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder &&
                        shape.PlaceholderFormat.Type == PpPlaceholderType.ppPlaceholderBody)
                    {
                        return shape.TextFrame.TextRange.Text;
                    }
                }
            }
            catch (Exception e)
            { }
            return null;
        }



        private static void sendError(Object client)
        {
            int num = -1;
            // Same wire format as sendInt. -1 is FF FF FF FF in either byte order.
            Byte[] datas = BitConverter.GetBytes(num);
            NetworkStream stream = (NetworkStream)client;
            Console.WriteLine("sendInt func : " + num);
            stream.Write(datas.Reverse().ToArray<byte>(), 0, 4);
        }

        /* Send Int */
        private static void sendInt(Object client, int val)
        {
            // On a little-endian machine, Reverse gives big-endian order. For example, 300 goes
            // out as 00 00 01 2C.
            Byte[] datas = BitConverter.GetBytes(val);
            NetworkStream stream = (NetworkStream)client;
            Console.WriteLine("sendInt func : " + val);
            stream.Write(datas.Reverse().ToArray<byte>(), 0, 4);
        }
        /* Send Image */
        private static void sendImage(Object client, byte[] img)
        {
            // Writes raw bytes with no length prefix, since getThumb already sent it. An empty
            // array writes nothing, and write errors are swallowed.
            try
            {
                NetworkStream stream = (NetworkStream)client;
                stream.Write(img, 0, img.Length);
                Console.WriteLine("sendImage func() :" + img.Length);
            }
            catch (Exception e)
            {
            }
        }

        private static void HandleClientComm(Object client)
        {
            counter += 1;
            TcpClient tcpClient = (TcpClient)client;
            NetworkStream stream = tcpClient.GetStream();
            byte[] message = new byte[4096];
            // Static, so a new connection resets the play state seen by every other client too.
            isPlaying = false;
            Int32 bytesRead = 0;
            bool cflag = true;


            Console.WriteLine("Connect Android  (" + counter + ")");
            try
            {
                bytesRead = 0;

                // The result is discarded. The call only logs when PowerPoint cannot be reached.
                getSlideTotalIndex();

                while (cflag)
                {
                    /* RECV data */
                    bytesRead = stream.Read(message, 0, 4096);
                    string data = Encoding.UTF8.GetString(message, 0, bytesRead);

                    Console.WriteLine("text Length :" + data.Length);
                    Console.WriteLine("Recive data : " + data);


                    /* Recive msg size = 0 */
                    if (bytesRead == 0)
                    {
                        // A zero-byte read means the peer closed the connection. The break leaves
                        // the loop and finally closes the client.
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.ResetColor();
                        Console.Write("disconnected\n");
                        counter -= 1;
                        break;
                    }
                    else if (data == "L\n" || data == "LL")
                    {
                        // Arrow keys are sent only while the last getSlideIndex call saw a slide
                        // show. Flags 0 sends a key-down event only.
                        if (isShow)
                        {
                            try
                            {
                                keybd_event(0x25, 0, 0, 0);
                                Console.WriteLine("KeyBoard Left");
                            }
                            catch (System.IO.IOException e) { }
                        }
                    }
                    else if (data == "R\n" || data == "RR")
                    {
                        /* 슬라이드 쇼 on */
                        if (isShow)
                        {
                            keybd_event(0x27, 0, 0, 0);
                            Console.WriteLine("KeyBoard Right");
                        }
                    }

                    else if (data == "S\n" || data == "SS")
                    {
                        // S toggles the show. Starting it runs the active presentation's slide
                        // show.
                        if (!isPlaying)
                        {
                            try
                            {
                                Presentation pptPresentation = pptApplication.ActivePresentation;
                                pptPresentation.SlideShowSettings.Run();
                                try
                                {
                                    show = pptPresentation.SlideShowWindow;
                                    // Jumps to the index from getSlideIndex, which is the editor's
                                    // selected slide when that lookup succeeds. A failure here is
                                    // ignored and the flags below still mark the show as running.
                                    show.View.GotoSlide(getSlideIndex());
                                }
                                catch (SystemException e) { }
                                isPlaying = true;
                                isShow = true;
                            }
                            catch (System.Runtime.InteropServices.COMException e)
                            {
                                Console.WriteLine("Object dose not exist");
                            }

                        }
                        else if (isPlaying)
                        {

                            try
                            {
                                // Exit errors are ignored so the flags are cleared even when the
                                // window is already gone.
                                show.View.Exit();
                            }
                            catch (System.Runtime.InteropServices.COMException e) { }
                            isPlaying = false;
                            isShow = false;
                        }

                    }
                    /* 클라이언트 서비스 종료 */
                    else if (data == "Q\n" || data == "QQ")
                    {
                        // Q exits a running show, but cflag stays true, so the loop keeps reading.
                        // The connection stays open until the client closes it, and a reply is
                        // still sent.
                        bytesRead = 0;
                        if (isPlaying)
                        {
                            try
                            {
                                show.View.Exit();
                                isPlaying = false;
                            }
                            catch (System.Runtime.InteropServices.COMException e) { }
                        }
                        Console.WriteLine("Client Service is finished");
                    }

                    // Every message, recognized or not, gets a reply. Each getSlideIndex call
                    // re-reads PowerPoint and resets isShow.
                    Console.WriteLine(getSlideIndex() + " / " + getSlideTotalIndex());
                    // A position past the last slide, for example 6 in a 5-slide show, is answered
                    // with -1 instead of a thumbnail.
                    if (getSlideIndex() >= getSlideTotalIndex() + 1)
                    {
                        sendInt(stream, -1);
                        Console.WriteLine("END");
                    }
                    else
                    {
                        // getThumb sends the 4-byte length itself, then sendImage sends the PNG
                        // bytes.
                        sendImage(stream, getThumb(stream, getSlideIndex()));
                    }
                }
            }
            catch (System.IO.IOException e) { }
            finally
            {
                // Also reached when Read throws IOException on a reset connection. That path skips
                // the counter decrement.
                tcpClient.Close();
            }
        }
    }
}
