/*
 * Checks that a post queued to a file still reaches its server intact once it is read back. Each
 * test builds a SerializedPosts, round-trips it through an XmlSerializer in memory with
 * ThroughQueueFile, and then calls Post() on the copy that was read back. FreePort supplies a
 * loopback port: the multipart test runs an HttpListener on it, and the error test leaves it with
 * nothing listening.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using FenveRen;
using Xunit;

namespace FenveRen.Tests
{
    // ThreadSendPOSTs loads each queued file and calls Post(); Load, IsMostRecentUpdate and the
    // thread itself log through Global, which cannot load under Mono. These tests take a queued
    // post through the same XmlSerializer that Save and Load use, then through Post().
    public class PostsTests
    {
        [Fact]
        public async Task QueuedMultipartPostReachesTheServerWithItsValueAndFile()
        {
            // A unique name in the temp folder keeps runs from clashing; the four bytes include 0
            // and 255 so the check on the received body can see the file's raw bytes at both ends
            // of the byte range.
            string photo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(photo, new byte[] { 1, 2, 0, 255 });
            int port = FreePort();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                string contentType = null;
                string body = null;
                // The listener serves exactly one request on a worker thread while Post() blocks
                // this one; it stores the content type and body for the assertions and replies
                // "Success.", which Post() should hand back.
                Task server = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    contentType = context.Request.ContentType;
                    using (MemoryStream received = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(received);
                        body = Encoding.GetEncoding(28591).GetString(received.ToArray());
                    }
                    byte[] reply = Encoding.ASCII.GetBytes("Success.");
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                });

                SerializedPosts queued = new SerializedPosts();
                queued.URL = "http://127.0.0.1:" + port + "/contacts";
                queued.PostType = HttpPostSubmitter.PostTypeEnum.MultipartPost;
                queued.PostItems.Add("contactEmail", "ann@example.com");
                queued.PostItems.Add("contactPhotoFile", photo);

                string result = ThroughQueueFile(queued).Post();

                // Waits up to ten seconds for the server task; if the delay wins, the request
                // never arrived and contentType and body would still be null.
                Assert.Same(server, await Task.WhenAny(server, Task.Delay(10000)));
                Assert.Equal("Success.", result);
                Assert.StartsWith("multipart/form-data; boundary=", contentType);
                // Adds 9, the length of "boundary=", to keep only the token after it:
                // "multipart/form-data; boundary=abc" gives "abc".
                string boundary = contentType.Substring(contentType.IndexOf("boundary=") + 9);
                // The plain value comes first, as a part with a name and no filename.
                Assert.StartsWith("--" + boundary + "\r\nContent-Disposition: form-data; name=\"contactEmail\"\r\n\r\nann@example.com\r\n", body);
                Assert.Contains("--" + boundary + "\r\nContent-Disposition: form-data; name=\"contactPhotoFile\"; filename=\"" + Path.GetFileName(photo) + "\"\r\n", body);
                Assert.Contains("\r\n\r\n\u0001\u0002\u0000\u00ff\r\n--" + boundary + "--\r\n", body);
                Assert.EndsWith("--" + boundary + "--\r\n", body);
            }
            File.Delete(photo);
        }

        [Fact]
        public void PostToAServerThatIsNotThereComesBackAsAnErrorSoTheFileStaysQueued()
        {
            SerializedPosts queued = new SerializedPosts();
            queued.URL = "http://127.0.0.1:" + FreePort() + "/usage";
            queued.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            queued.PostItems.Add("userID", "7");

            Assert.StartsWith("Error.", ThroughQueueFile(queued).Post());
            queued.PostType = HttpPostSubmitter.PostTypeEnum.PostREST;
            Assert.StartsWith("Error.", ThroughQueueFile(queued).Post());
        }

        /// <summary>
        /// The serializer writes to a memory stream and reads it back from the start, so the post
        /// that reaches Post() carries only what survives XML serialization.
        /// </summary>
        private static SerializedPosts ThroughQueueFile(SerializedPosts post)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SerializedPosts));
            using (MemoryStream file = new MemoryStream())
            {
                serializer.Serialize(file, post);
                file.Position = 0;
                return (SerializedPosts)serializer.Deserialize(file);
            }
        }

        /// <summary>
        /// Port 0 makes the operating system choose a free port; the probe is stopped at once so
        /// the test can reuse that port.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
