using System;
using System.Collections.Specialized;
using System.Text;
using System.Net;
using System.IO;
using System.Web;

namespace FenveRen
{
    /// <summary>
    /// Class designed to ease submiting data to a web form via POST.  Handles both
    /// standard Key/Value pairs and Multipart posts (file uploads)
    /// </summary>
    public class HttpPostSubmitter
    {
        #region ENUMS

        // allowed types of posting data use for Post Type:
        public enum PostTypeEnum
        {
            Get,
            Post,
            MultipartPost,
            PostREST
        }

        #endregion ENUMS

        #region Attributes

        /// <summary>
        /// Stays a GET request until Type is set.
        /// </summary>
        private HttpPostSubmitter.PostTypeEnum m_type = HttpPostSubmitter.PostTypeEnum.Get; // Type of Post
        private string m_url = string.Empty; // URL of submission
        private NameValueCollection m_values = new NameValueCollection(); // Values to POST
        private MIMEPayload m_mimePayload; // Mime POST Payload

        #endregion Attributes

        #region Constructors

        /// <summary>
        /// Constructor for the class
        /// </summary>
        public HttpPostSubmitter()
        {
        }

        /// <summary>
        /// Constructor that takes URL argument
        /// </summary>
        /// <param name="url">
        /// URL that this instance of the class will deal with
        /// </param>
        public HttpPostSubmitter(string url)
            : this()
        {
            m_url = url;
        }

        /// <summary>
        /// Constructor that takes both the URL and the values to submit
        /// </summary>
        /// <param name="url">
        /// Url of destination
        /// </param>
        /// <param name="values">
        /// NameValue collection of the values to submit
        /// </param>
        public HttpPostSubmitter(string url, NameValueCollection values)
            : this(url)
        {
            m_values = values;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Create a new item and adds it to the values collection
        /// </summary>
        /// <param name="name">
        /// Name of the new key
        /// </param>
        /// <param name="value">
        /// Value of the new key
        /// </param>
        public void AddValue(string name, string value)
        {
            // Values go into the MIME payload only when Type is already MultipartPost. Type must
            // be set before values or files are added.
            if (Type == PostTypeEnum.MultipartPost)
                m_mimePayload.AddValue(name, value);
            else
                PostItems.Add(name, value);
        }

        /// <summary>
        /// Adds a file to the mime post payload item
        /// </summary>
        /// <param name="name">
        /// Name of the html form element
        /// </param>
        /// <param name="value">
        /// File path the file to be uploaded
        /// </param>
        public void AddFile(string name, string value)
        {
            // Requires Type to be MultipartPost first; otherwise m_mimePayload is null.
            m_mimePayload.AddFile(name, value);
        }

        #endregion Public Methods

        #region Public Properties

        /// <summary>
        /// Url of the remote item to POST the values to
        /// </summary>
        public string Url
        {
            get
            {
                return m_url;
            }
            set
            {
                m_url = value;
            }
        }

        /// <summary>
        /// Collection of Items to be Posted
        /// </summary>
        public NameValueCollection PostItems
        {
            get
            {
                return m_values;
            }
            set
            {
                m_values = value;
            }
        }

        /// <summary>
        /// Type of Post that is to be perfored - Defaults to Standard GET style
        /// </summary>
        public HttpPostSubmitter.PostTypeEnum Type
        {
            get
            {
                return m_type;
            }
            // Every assignment of MultipartPost creates a new payload, dropping values and files
            // added before.
            set
            {
                m_type = value;
                if (m_type == PostTypeEnum.MultipartPost)
                    m_mimePayload = new MIMEPayload();
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Posts the data item.
        /// </summary>
        /// <returns>A string containing the response text from the POST</returns>
        public string Post()
        {
            // Get and Post build the same body; PostData sends it as the query string or as the
            // request body depending on m_type. For example, a="x y", b="1" gives "a=x+y&b=1".
            // Keys are not encoded.
            if (Type == PostTypeEnum.Post ||
                Type == PostTypeEnum.Get)
            {
                StringBuilder text = new StringBuilder();
                int count = 0;
                while (count < m_values.Count)
                {
                    EncodeAndAddItem(ref text,
                        m_values.GetKey(count), m_values[count]);
                    count++;
                }
                string responseText = PostData(m_url, text.ToString(), null);
                return responseText;
            }
            else if (Type == PostTypeEnum.PostREST)
            {
                // Each key is wrapped as client[key], e.g. "client[a]=x+y". Only an error text from
                // PostData is passed back to the caller.
                StringBuilder text = new StringBuilder();
                for (int i=0; i < m_values.Count; ++i)
                {
                    EncodeAndAddItemREST(ref text,
                        m_values.GetKey(i), m_values[i], "client");
                }
                string responseText = PostData(m_url, text.ToString(), null);
                return responseText.StartsWith("Error.") ? responseText : "Success.";
            }
            else if (Type == PostTypeEnum.MultipartPost)
            {
                byte[] requestData = null;
                // Finish must run before Data is read. The Boundary sent in the header has to
                // match the one written into the payload.
                m_mimePayload.Finish();
                requestData = m_mimePayload.Data;
                string responseText = PostData(m_url, null, requestData);
                return responseText;
            }
            else
                return "Error. Invalid post type";
        }

        /// <summary>
        /// Sets the URL to POST to and executes the post
        /// </summary>
        /// <param name="url">URL to POST to</param>
        /// <returns>String containing HTML response</returns>
        public string Post(string url)
        {
            // Overwrites the stored URL, so later calls to Post() reuse it.
            m_url = url;
            return Post();
        }

        /// <summary>
        /// Method to set the values NameValue collection and to POST to the 
        /// desired URL
        /// </summary>
        /// <param name="url">URL to POST to</param>
        /// <param name="values">Values to include in POST</param>
        /// <returns>String containing HTML response</returns>
        public string Post(string url, NameValueCollection values)
        {
            // Replaces the whole collection, so PostItems returns this instance afterwards.
            m_values = values;
            return Post(url);
        }

        #endregion Public Methods

        #region Accessor Methods

        /// <summary>
        /// Performs the html Post or Get 
        /// </summary>
        /// <param name="url">The destination url for the POST action</param>
        /// <param name="postData">The HTML element data to post</param>
        /// <param name="multipostData">The bytes of the Mime Post</param>
        /// <returns>A string contaiing the HTML response from the POST</returns>
        private string PostData(string url, string postData, byte[] multipostData)
        {
            // Any exception during the request or the response is turned into a string starting
            // with "Error. ". Callers tell failure from that prefix.
            HttpWebRequest webRequest = null;
            string responseData = string.Empty;
            try
            {
                // Normal Form Post or Get
                if (m_type == PostTypeEnum.Post || m_type == PostTypeEnum.PostREST)
                {
                    Uri uri = new Uri(url);
                    webRequest = (HttpWebRequest)System.Net.WebRequest.Create(uri);
                    webRequest.Method = "POST";
                    webRequest.ContentType = "application/x-www-form-urlencoded";
                    webRequest.ContentLength = Encoding.UTF8.GetByteCount(postData);
                    // 25000 ms, i.e. 25 seconds per request.
                    webRequest.Timeout = 25000;
                    using (Stream requestStream = webRequest.GetRequestStream())
                    {
                        var encoding = new UTF8Encoding();
                        byte[] byteData = encoding.GetBytes(postData);
                        requestStream.Write(byteData, 0, byteData.Length);
                    }
                }
                else if (Type == PostTypeEnum.MultipartPost)  // Mime Multipart Post
                {
                    Uri uri = new Uri(url);
                    webRequest = (HttpWebRequest)System.Net.WebRequest.Create(uri);
                    webRequest.Method = "POST";
                    webRequest.ContentType =
                        "multipart/form-data; boundary=" + m_mimePayload.Boundary;
                    webRequest.ContentLength = multipostData.Length;
                    webRequest.Timeout = 25000;
                    using (Stream requestStream = webRequest.GetRequestStream())
                    {
                        requestStream.Write(multipostData, 0, multipostData.Length);
                    }
                }
                else  // Default to a Get request
                {
                    // With no values the URL ends in a bare "?".
                    Uri uri = new Uri(url + "?" + postData);
                    webRequest = (HttpWebRequest)System.Net.WebRequest.Create(uri);
                    webRequest.Method = "GET";
                    webRequest.Timeout = 25000;
                }
                // Read response
                responseData = string.Empty;
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        // The response is decoded with code page 28591 whatever charset the server
                        // declares.
                        using (StreamReader responseReader = new StreamReader(responseStream, Encoding.GetEncoding(28591)))
                        {
                            responseData = responseReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                responseData = "Error. " + e.Message;
            }

            return responseData;
        }

        /// <summary>
        /// Used to Build a string in key=value&key=value format from NameValue collection
        /// </summary>
        /// <param name="baseRequest">The initial string to build from</param>
        /// <param name="key">The key to add</param>
        /// <param name="dataItem">The Value to add</param>
        private void EncodeAndAddItem(ref StringBuilder baseRequest,
            string key, string dataItem)
        {
            // A null builder is replaced through the ref parameter; Post always passes one that
            // already exists.
            if (baseRequest == null)
            {
                baseRequest = new StringBuilder();
            }

            // "&" goes only between items, so the first pair has no leading separator.
            if (baseRequest.Length != 0)
            {
                baseRequest.Append("&");
            }
            baseRequest.Append(key);
            baseRequest.Append("=");
            baseRequest.Append(System.Web.HttpUtility.UrlEncode(dataItem));
        }

        /// <summary>
        /// Used to Build a string in attribute[key]=value&attribute[key]=value format from NameValue collection
        /// </summary>
        /// <param name="baseRequest">The initial string to build from</param>
        /// <param name="key">The key to add</param>
        /// <param name="dataItem">The Value to add</param>
        /// <param name="attribute">The name that wraps each key</param>
        private void EncodeAndAddItemREST(ref StringBuilder baseRequest,
            string key, string dataItem, string attribute)
        {
            if (baseRequest == null)
            {
                baseRequest = new StringBuilder();
            }

            if (baseRequest.Length != 0)
            {
                baseRequest.Append("&");
            }
            // Only the value is URL-encoded; the attribute and key are appended as given.
            baseRequest.Append(attribute + "[");
            baseRequest.Append(key);
            baseRequest.Append("]");
            baseRequest.Append("=");
            baseRequest.Append(System.Web.HttpUtility.UrlEncode(dataItem));
        }

        #endregion Accessors
    }
}
