using System;
using System.IO;
using System.Text;

namespace FenveRen
{
    /// <summary>
    /// Builds the body of a multipart/form-data POST for HttpPostSubmitter. Values and files are
    /// written in the order they are added; Finish writes the closing boundary, and only then does
    /// Data hold the whole body.
    /// </summary>
    public class MIMEPayload
    {
        private string m_boundary = "----------" + DateTime.Now.Ticks.ToString("x");
        private MemoryStream m_data = new MemoryStream();

        /// <summary>
        /// Adds a plain form field.
        /// </summary>
        public void AddValue(string name, string value)
        {
            WriteText("--" + m_boundary + "\r\n" +
                      "Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" +
                      value + "\r\n");
        }

        /// <summary>
        /// Adds the contents of a file as a file upload field. The server gets the file's own name.
        /// </summary>
        public void AddFile(string name, string filePath)
        {
            byte[] fileData = File.ReadAllBytes(filePath);
            WriteText("--" + m_boundary + "\r\n" +
                      "Content-Disposition: form-data; name=\"" + name + "\"; filename=\"" + Path.GetFileName(filePath) + "\"\r\n" +
                      "Content-Type: application/octet-stream\r\n\r\n");
            m_data.Write(fileData, 0, fileData.Length);
            WriteText("\r\n");
        }

        /// <summary>
        /// Closes the body with the final boundary.
        /// </summary>
        public void Finish()
        {
            WriteText("--" + m_boundary + "--\r\n");
        }

        public byte[] Data
        {
            get { return m_data.ToArray(); }
        }

        /// <summary>
        /// The boundary written into the body; the request's Content-Type has to name the same one.
        /// </summary>
        public string Boundary
        {
            get { return m_boundary; }
        }

        private void WriteText(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            m_data.Write(bytes, 0, bytes.Length);
        }
    }
}
