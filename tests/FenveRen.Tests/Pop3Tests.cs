/*
 * Runs Pop3MimeClient against a scripted POP3 server on the loopback interface. Pop3Responder
 * accepts one connection on a background thread and answers each command from an array of message
 * texts. The first test reads a multipart mail with a quoted-printable body and two base64
 * attachments, and checks the headers, the decoded body and the attachment bytes. The others check
 * a refused RETR, a dropped connection and a rejected password. Each test uses one client
 * connection, because the responder serves only the first one it accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pop3;
using Xunit;

namespace FenveRen.Tests
{
    public class Pop3Tests
    {
        /// <summary>
        /// Arbitrary bytes that are base64-encoded into the message and compared byte for byte
        /// after the client decodes the attachments.
        /// </summary>
        private static readonly byte[] ImageBytes = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4, 5 };
        private static readonly byte[] SoundBytes = { 0x49, 0x44, 0x33, 3, 0, 0, 0, 0, 0, 9, 0xFF, 0xFB, 0x90 };

        /// <summary>
        /// Three parts under boundary b1. The iso-8859-1 quoted-printable =E9 must come out as é,
        /// and the two attachments must come back in this order.
        /// </summary>
        private static readonly string Message =
            "From: \"Ann Example\" <ann@fenveren.example>\r\n" +
            "Subject: Photo and voicemail\r\n" +
            "Date: Tue, 10 Mar 2020 12:00:00 -0500\r\n" +
            "MIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"b1\"\r\n" +
            "\r\n" +
            "--b1\r\n" +
            "Content-Type: text/plain; charset=iso-8859-1\r\n" +
            "Content-Transfer-Encoding: quoted-printable\r\n" +
            "\r\n" +
            "Caf=E9 photo\r\n" +
            "--b1\r\n" +
            "Content-Type: image/png; name=\"photo.png\"\r\n" +
            "Content-Disposition: attachment; filename=\"photo.png\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n" +
            "\r\n" +
            Convert.ToBase64String(ImageBytes) + "\r\n" +
            "--b1\r\n" +
            "Content-Type: audio/mpeg; name=\"voice.mp3\"\r\n" +
            "Content-Disposition: attachment; filename=\"voice.mp3\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n" +
            "\r\n" +
            Convert.ToBase64String(SoundBytes) + "\r\n" +
            "--b1--\r\n";

        [Fact]
        public void EmailWithTextImageAndMp3IsReadAsEmailCsReadsIt()
        {
            // Disposing stops the listener and joins the server thread even when an assertion
            // fails.
            using (Pop3Responder server = new Pop3Responder(Message))
            {
                Pop3MimeClient client = new Pop3MimeClient("127.0.0.1", server.Port, false, "bob", "secret");
                client.ReadTimeout = 5000;
                client.Connect();

                List<EmailUid> uids;
                // UIDL answers uid-1 for the single message. The first entry's EmailId is the
                // message number that GetEmail sends in RETR.
                Assert.True(client.GetUniqueEmailIdList(out uids));
                RxMailMessage msg = new RxMailMessage();
                bool reconnect = false;
                client.GetAttachments = true;
                Assert.True(client.GetEmail(uids[0].EmailId, ref msg, ref reconnect));

                Assert.Equal("ann@fenveren.example", msg.From.Address);
                Assert.Equal("Ann Example", msg.From.DisplayName);
                Assert.Equal("Photo and voicemail", msg.Subject);
                // The header time 12:00 at -0500 is 17:00 UTC. Comparing after ToUniversalTime
                // keeps the test independent of the machine's time zone.
                Assert.Equal(new DateTime(2020, 3, 10, 17, 0, 0), msg.DeliveryDate.ToUniversalTime());

                //the body as Email.cs reads it
                AlternateView view = msg.AlternateViews[0];
                // Rewound before reading, since parsing may leave the stream positioned at its
                // end.
                view.ContentStream.Seek(0, SeekOrigin.Begin);
                byte[] bytes = new byte[view.ContentStream.Length];
                view.ContentStream.Read(bytes, 0, bytes.Length);
                Assert.Equal("text/plain", view.ContentType.MediaType);
                // The line break before the next boundary may stay in the part, so it is trimmed
                // off.
                Assert.Equal("Caf\u00e9 photo", Pop3MimeClient.DecodeByteArryToString(bytes, Encoding.GetEncoding(view.ContentType.CharSet)).TrimEnd());

                Assert.Equal(2, msg.Attachments.Count);
                AssertAttachment(msg.Attachments[0], "photo.png", "image/png", ImageBytes);
                AssertAttachment(msg.Attachments[1], "voice.mp3", "audio/mpeg", SoundBytes);
            }
        }

        [Fact]
        public void RefusedEmailIsFalseAndLostConnectionThrowsTheTransportErrorAndAsksForReconnect()
        {
            //the server refuses RETR 1 and drops the connection on RETR 2
            using (Pop3Responder server = new Pop3Responder(null, ""))
            {
                // The params array holds a null first message and an empty second one.
                Pop3MimeClient client = new Pop3MimeClient("127.0.0.1", server.Port, false, "bob", "secret");
                client.ReadTimeout = 5000;
                client.Connect();

                RxMailMessage msg = null;
                bool reconnect = false;
                // RETR 1 finds null, so neither RETR branch matches and the server answers -ERR
                // unknown command. GetEmail returns false and leaves reconnect alone and the
                // session open.
                Assert.False(client.GetEmail(1, ref msg, ref reconnect));
                Assert.False(reconnect);
                Assert.True(client.isConnected());

                // RETR 2 finds an empty string, so Serve returns and the socket is closed. The
                // client's read fails with an IOException, which GetEmail lets through after
                // setting reconnect.
                IOException error = Assert.Throws<IOException>(() => client.GetEmail(2, ref msg, ref reconnect));
                Assert.Contains("Unable to read data from the transport connection", error.Message);
                Assert.True(reconnect);
            }
        }

        [Fact]
        public void WrongPasswordMakesConnectThrowAndLeavesTheClientUnconnected()
        {
            using (Pop3Responder server = new Pop3Responder(Message))
            {
                // The responder answers PASS with -ERR unless the password is secret.
                Pop3MimeClient client = new Pop3MimeClient("127.0.0.1", server.Port, false, "bob", "wrong");
                client.ReadTimeout = 5000;

                Assert.ThrowsAny<Exception>(() => client.Connect());
                Assert.False(client.isConnected());
            }
        }

        private static void AssertAttachment(Attachment attachment, string fileName, string mediaType, byte[] content)
        {
            Assert.Equal(fileName, attachment.ContentDisposition.FileName);
            Assert.Equal(mediaType, attachment.ContentType.MediaType);
            byte[] bytes = new byte[attachment.ContentStream.Length];
            attachment.ContentStream.Read(bytes, 0, bytes.Length);
            Assert.Equal(content, bytes);
        }

        /// <summary>
        /// One POP3 session on 127.0.0.1 (password "secret"). A null message is refused on RETR, an empty one drops
        /// the connection.
        /// </summary>
        private class Pop3Responder : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port; Port reads it back after Start.
            /// </summary>
            private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Thread m_thread;
            private readonly string[] m_messages;

            /// <summary>
            /// The listener starts before the thread does, so a client can connect as soon as the
            /// constructor returns.
            /// </summary>
            public Pop3Responder(params string[] messages)
            {
                m_messages = messages;
                m_listener.Start();
                m_thread = new Thread(Serve);
                // A background thread cannot keep the test process alive if Serve is stuck in a
                // read.
                m_thread.IsBackground = true;
                m_thread.Start();
            }

            public int Port
            {
                get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
            }

            public void Dispose()
            {
                // Stopping the listener makes a pending AcceptTcpClient throw, which ends Serve
                // through its catch. Join waits at most five seconds.
                m_listener.Stop();
                m_thread.Join(5000);
            }

            private int Size(int i)
            {
                // Null and empty entries report 100 so that STAT and LIST still give a size. For
                // {null, ""}, STAT answers +OK 2 200.
                return string.IsNullOrEmpty(m_messages[i]) ? 100 : m_messages[i].Length;
            }

            private void Serve()
            {
                try
                {
                    using (TcpClient tcp = m_listener.AcceptTcpClient())
                    {
                        // If the client stays silent for ten seconds, ReadLine throws and the
                        // session ends in the catch.
                        tcp.ReceiveTimeout = 10000;
                        NetworkStream stream = tcp.GetStream();
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        Action<string> send = text =>
                        {
                            // Replies are encoded as ISO-8859-1 so that each character up to 0xFF
                            // goes out as a single byte.
                            byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(text);
                            stream.Write(bytes, 0, bytes.Length);
                        };

                        send("+OK ready\r\n");

                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] words = line.Split(' ');
                            string command = words[0].ToUpperInvariant();
                            int n = 0;
                            // n stays 0 when there is no argument or it is not a number, which
                            // sends LIST to the full listing.
                            if (words.Length > 1) int.TryParse(words[1], out n);

                            if (command == "CAPA")
                            {
                                send("+OK\r\nUSER\r\nUIDL\r\nTOP\r\n.\r\n");
                            }
                            else if (command == "USER")
                            {
                                send("+OK\r\n");
                            }
                            else if (command == "PASS")
                            {
                                send(words[1] == "secret" ? "+OK\r\n" : "-ERR invalid login\r\n");
                            }
                            else if (command == "STAT")
                            {
                                int total = 0;
                                for (int i = 0; i < m_messages.Length; i++) total += Size(i);
                                send("+OK " + m_messages.Length + " " + total + "\r\n");
                            }
                            else if (command == "LIST" && n > 0)
                            {
                                // Message numbers are 1-based, so message n is entry n - 1.
                                send("+OK " + n + " " + Size(n - 1) + "\r\n");
                            }
                            else if (command == "LIST" || command == "UIDL")
                            {
                                StringBuilder list = new StringBuilder("+OK\r\n");
                                for (int i = 0; i < m_messages.Length; i++)
                                {
                                    list.Append((i + 1) + " " + (command == "LIST" ? Size(i).ToString() : "uid-" + (i + 1)) + "\r\n");
                                }
                                send(list + ".\r\n");
                            }
                            else if ((command == "RETR" || command == "TOP") && m_messages[n - 1] == "")
                            {
                                return;
                            }
                            else if ((command == "RETR" || command == "TOP") && m_messages[n - 1] != null)
                            {
                                string text = m_messages[n - 1];
                                if (command == "TOP")
                                {
                                    // TOP returns only the headers through the blank line; its
                                    // line-count argument is ignored.
                                    text = text.Substring(0, text.IndexOf("\r\n\r\n") + 4);
                                }
                                // Any line starting with a dot gets a second dot, as POP3
                                // requires. The messages end in CRLF, so the closing dot sits on
                                // its own line.
                                send("+OK\r\n" + text.Replace("\r\n.", "\r\n..") + ".\r\n");
                            }
                            else if (command == "DELE" || command == "NOOP")
                            {
                                // Acknowledged only; nothing is actually deleted.
                                send("+OK\r\n");
                            }
                            else if (command == "QUIT")
                            {
                                send("+OK bye\r\n");
                                return;
                            }
                            else
                            {
                                // Unknown commands, and RETR or TOP of a null entry, get -ERR
                                // while the session stays open.
                                send("-ERR unknown command\r\n");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    //the listener was stopped or the client went away
                }
            }
        }
    }
}
