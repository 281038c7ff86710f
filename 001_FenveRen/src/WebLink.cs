/*
 * A serializable link that holds a title, a URL and a sender. Both filled constructors pass the
 * link text through Homepage.ConvertWebPageNameToTitle and store the result as Title. The
 * parameterless constructor leaves every field null for deserialization.
 */
using System;

namespace FenveRen
{
   [Serializable]
   public class WebLink
   {
      private string m_linkText;
      private string m_URL;
      private string m_from;

      public WebLink()
      {
      }

      public WebLink(string linkText, string paramURL)
      {
         Title = Homepage.ConvertWebPageNameToTitle(linkText);
         URL = paramURL;
         // This constructor sets Sender to an empty string rather than null.
         m_from = "";
      }

      public WebLink(string linkText, string paramURL, string from)
      {
         Title = Homepage.ConvertWebPageNameToTitle(linkText);
         URL = paramURL;
         m_from = from;
      }

      public string URL
      {
         get { return m_URL; }
         set { m_URL = value; }
      }

      public string Title
      {
         // Title returns the converted text, not the raw link text given to the constructor.
         get { return m_linkText; }
         set { m_linkText = value; }
      }

       public string Sender
      {
         get { return m_from; }
         set { m_from = value; }
      }
   }
}
