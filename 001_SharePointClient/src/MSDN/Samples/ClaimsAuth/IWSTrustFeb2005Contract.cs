/*
 * Declares a WCF service contract for the WS-Trust February 2005 Issue operation. It uses the
 * asynchronous Begin/End pattern over raw Message objects, so the caller builds the request
 * envelope and reads the reply envelope itself.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Tokens;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

using Microsoft.SharePoint.Client;
using System.Runtime.InteropServices;

namespace MSDN.Samples.ClaimsAuth
{
    [ServiceContractAttribute()]
    [ComVisible(false)]
    public interface IWSTrustFeb2005Contract
    {
        /// <summary>
        /// Both request and reply must be encrypted and signed. The Action and ReplyAction URIs
        /// mark the raw messages as a WS-Trust Issue request and its response.
        /// </summary>
        [OperationContractAttribute(ProtectionLevel = ProtectionLevel.EncryptAndSign, Action = @"http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue", ReplyAction = @"http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue", AsyncPattern = true)]
        System.IAsyncResult BeginIssue(System.ServiceModel.Channels.Message request, System.AsyncCallback callback, object state);

        System.ServiceModel.Channels.Message EndIssue(System.IAsyncResult asyncResult);
    }
}
