/*
 * Gets Microsoft Online sign-in cookies for one site in two requests. RequestToken builds a
 * WS-Trust issue request by hand, with the user name and password in a WS-Security UsernameToken
 * and the site URL as the AppliesTo address. It sends the request through WCF and returns the
 * first BinarySecurityToken in the answer. GetCookies posts that token to the site and requires
 * both cookies back. CookieContainer runs this pair on first read and caches the result, so later
 * reads send no requests. A sign-in that throws leaves the field null, and the next read tries
 * again.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;
using SharePointClient.Properties;

namespace MSDN.Samples.ClaimsAuth
{
    /// <summary>
    /// Signs in to Microsoft Online for a site: asks the sign-in service (Settings.SignInUrl) for a
    /// token over WS-Trust February 2005, posts it to the site's /_forms/default.aspx and keeps the
    /// FedAuth and rtFa cookies that come back. The sign-in happens on the first use of
    /// CookieContainer; a refused sign-in throws.
    /// </summary>
    [ComVisible(false)]
    public class MsOnlineClaimsHelper
    {
        /// <summary>
        /// Used both to build the envelope and to find the issued token in the answer, so the two
        /// stay in step.
        /// </summary>
        private const string WsTrust = "http://schemas.xmlsoap.org/ws/2005/02/trust";
        private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private readonly string m_userName;
        private readonly string m_password;
        private readonly Uri m_siteUrl;
        private CookieContainer m_cookieContainer;

        public MsOnlineClaimsHelper(string userName, string password, string siteUrl)
        {
            m_userName = userName;
            m_password = password;
            // new Uri throws here, at construction, for a string that is not an absolute URL,
            // before any sign-in is tried.
            m_siteUrl = new Uri(siteUrl);
        }

        public CookieContainer CookieContainer
        {
            get
            {
                if (m_cookieContainer == null)
                {
                    m_cookieContainer = GetCookies(RequestToken());
                }
                return m_cookieContainer;
            }
        }

        private string RequestToken()
        {
            Uri signInUrl = new Uri(Settings.Default.SignInUrl);
            // A Transport-secured binding only accepts https addresses, so an http sign-in URL, as
            // the tests use, needs SecurityMode.None. The binding also supplies the SOAP 1.2 /
            // WS-Addressing 1.0 message version that matches the envelope's namespaces.
            WSHttpBinding binding = new WSHttpBinding(signInUrl.Scheme == Uri.UriSchemeHttps ? SecurityMode.Transport : SecurityMode.None);
            // SecurityElement.Escape replaces & < > " and ' with entities, so a password such as
            // "a<b" is sent as "a&lt;b" and stays text instead of breaking the XML.
            string envelope = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">"
                + "<s:Header><a:Action s:mustUnderstand=\"1\">" + WsTrust + "/RST/Issue</a:Action>"
                + "<o:Security s:mustUnderstand=\"1\" xmlns:o=\"" + Wsse + "\"><o:UsernameToken>"
                + "<o:Username>" + SecurityElement.Escape(m_userName) + "</o:Username>"
                + "<o:Password>" + SecurityElement.Escape(m_password) + "</o:Password>"
                + "</o:UsernameToken></o:Security></s:Header><s:Body>"
                + "<t:RequestSecurityToken xmlns:t=\"" + WsTrust + "\">"
                + "<wsp:AppliesTo xmlns:wsp=\"http://schemas.xmlsoap.org/ws/2004/09/policy\"><a:EndpointReference>"
                + "<a:Address>" + SecurityElement.Escape(m_siteUrl.AbsoluteUri) + "</a:Address></a:EndpointReference></wsp:AppliesTo>"
                + "<t:KeyType>http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey</t:KeyType>"
                + "<t:RequestType>" + WsTrust + "/Issue</t:RequestType>"
                + "</t:RequestSecurityToken></s:Body></s:Envelope>";
            // Passing int.MaxValue as the header size limit keeps the reader from rejecting the
            // security header for its size.
            Message request = Message.CreateMessage(XmlReader.Create(new StringReader(envelope)), int.MaxValue, binding.MessageVersion);

            ChannelFactory<IWSTrustFeb2005Contract> factory = new ChannelFactory<IWSTrustFeb2005Contract>(binding, new EndpointAddress(signInUrl));
            try
            {
                IWSTrustFeb2005Contract channel = factory.CreateChannel();
                // Calling EndIssue straight after BeginIssue waits for the answer, so the call
                // blocks like a synchronous one.
                Message response = channel.EndIssue(channel.BeginIssue(request, null, null));
                if (response.IsFault)
                {
                    // A refused sign-in comes back as a SOAP fault. Its reason text, in the
                    // translation matching the current culture, becomes the exception message.
                    throw new SecurityException(MessageFault.CreateFault(response, int.MaxValue).Reason.GetMatchingTranslation().Text);
                }
                XmlDocument body = new XmlDocument();
                body.Load(response.GetReaderAtBodyContents());
                // Searches the whole body by local name and namespace, wherever the element is
                // nested, and uses only the first match.
                XmlNodeList tokens = body.GetElementsByTagName("BinarySecurityToken", Wsse);
                if (tokens.Count == 0)
                {
                    throw new SecurityException("The sign-in service issued no token.");
                }
                return tokens[0].InnerText;
            }
            finally
            {
                // Abort runs on success and on failure alike, dropping the factory and its channel
                // without waiting for a graceful close.
                factory.Abort();
            }
        }

        private CookieContainer GetCookies(string token)
        {
            CookieContainer cookies = new CookieContainer();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(m_siteUrl, "/_forms/default.aspx?wa=wsignin1.0"));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.CookieContainer = cookies;
            // The answer to the post is taken as it comes, a redirect included, so the cookies it
            // sets land in the container and no further page is fetched.
            request.AllowAutoRedirect = false;
            // The request body is the token text itself, UTF-8 encoded.
            byte[] body = Encoding.UTF8.GetBytes(token);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            // GetResponse throws a WebException for an error status, so a refused post ends there,
            // before the cookie check. Close frees the connection, since the body is not read.
            request.GetResponse().Close();

            // Only cookies that would be sent to the site URL are counted, so a cookie set for
            // another path or host fails this check.
            CookieCollection received = cookies.GetCookies(m_siteUrl);
            if (received["FedAuth"] == null || received["rtFa"] == null)
            {
                throw new SecurityException("The site issued no FedAuth and rtFa cookies.");
            }
            return cookies;
        }
    }
}
