using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using NationalInstruments.Security.Authentication.Client;
using WebServicesManagement.Localization;

namespace WebServicesManagement.Models
{
    /// <summary>
    /// This class provides basic shared functions that POST and GET to web services
    /// in HTTP.
    /// </summary>
    public static class WSHTTP
    {
        #region Supporting Exception Classes

        /// <summary>
        /// HTTPWebServiceException is raised when there exits a response from 
        /// the web service. The key contrast of this exception is that its Status is
        /// always Protocol error and it has a response always.
        /// </summary>
        public class HTTPWebServiceException : WebException
        {
            /// <summary>
            /// The reason phrase that is stored from the "Reason-Phrase" header in the response from
            /// the web service. Note: The Reason-Phrase header is non standard, but it used by
            /// web services to sometimes provide a human readable reason for what went wrong when using
            /// a 4xx code.
            /// </summary>
            private string _ReasonPhrase;

            /// <summary>
            /// HTTPWebServiceException is raised when there exits a response from 
            /// the web service. The key contrast of this exception is that its Status is
            /// always Protocol error and it has a response always.
            /// </summary>
            /// <param name="message">Exception message</param>
            /// <param name="innerException">Inner exception</param>
            /// <param name="status">Informationa from the Protocol Error</param>
            /// <param name="response">WebReponse information needed</param>
            /// <param name="reasonPhrase">The reason phrase that is stored from the "Reason-Phrase" header in the response from the web service. Note: The Reason-Phrase header is non standard, but it used by web services to sometimes provide a human readable reason for what went wrong when using a 4xx code.</param>
            public HTTPWebServiceException(
                string message,
                System.Exception innerException,
                WebExceptionStatus status,
                HttpWebResponse response,
                string reasonPhrase
            ) : base(message, innerException, status, response)
            {
                // Null when the response carried no Reason-Phrase header.
                _ReasonPhrase = reasonPhrase;
            }

            /// <summary>
            /// HTTPWebServiceException is raised when there exits a response from 
            /// the web service. The key contrast of this exception is that its Status is
            /// always Protocol error and it has a response always.
            /// </summary>
            /// <param name="message">Exception message</param>
            /// <param name="innerException">Inner exception</param>
            /// <param name="status">Informationa from the Protocol Error</param>
            /// <param name="response">WebReponse information needed</param>
            public HTTPWebServiceException(
                string message,
                Exception innerException,
                WebExceptionStatus status,
                HttpWebResponse response
            ) : this(message, innerException, status, response, null)
            {
            }

            /// <summary>
            /// The reason phrase associated with the header "Reason-Phrase". 
            /// 
            /// Note:
            /// This header is non-standard but is often used by web services in order
            /// to provide a human readable exception as to what went wrong (for instance because
            /// the Request entity was not well formed.)
            /// </summary>
            public string ReasonPhrase
            {
                get
                {
                    return this._ReasonPhrase;
                }
            }

            /// <summary>
            /// This is a wrapper around the base WebException property Response to get at the HTTP
            /// headers of the prudcing protocol error. Since we know that this is a protocol error,
            /// the HTTP response must be there and we can leverage that information.
            /// </summary>
            public HttpWebResponse HTTPResponse
            {
                get
                {
                    // Only valid because FilterWebException builds these exceptions only when the
                    // response is an HttpWebResponse.
                    return (HttpWebResponse)Response;
                }
            }
        }

        /// <summary>
        /// This exception is raised when the X-NI-DATE header is more than 15 minutes off. 
        /// </summary>
        public class HTTPWebServiceDigitalSignatureException : HTTPWebServiceException
        {
            /// <summary>
            /// This exception is raised when the X-NI-DATE header is more than 15 minutes off. 
            /// </summary>
            /// <param name="message"></param>
            /// <param name="innerException"></param>
            /// <param name="status"></param>
            /// <param name="response"></param>
            /// <param name="reasonPhrase"></param>
            public HTTPWebServiceDigitalSignatureException(
                string message,
                System.Exception innerException,
                WebExceptionStatus status,
                HttpWebResponse response,
                string reasonPhrase
            ) : base(message, innerException, status, response, reasonPhrase)
            {

            }
        }

        #endregion


        /// <summary>
        /// Perform an asynchronous HTTP GET on the given authenticator. This method only works on absolute uris.
        /// </summary>
        /// <param name="niAuth">The authenticator to use.</param>
        /// <param name="wsapiKey">The WSAPIKey to use for digital signatures (if provided null nothing will be done). This should be left null on the login operation.</param>
        /// <param name="absoluteUri">The absolute uri to access.</param>
        /// <param name="callback">The callback to call when the asynchronous request completes or fails.</param> 
        /// <param name="state">The value to associated with the AsyncResult.</param>
        public static void GETRequest(NIAuthenticator niAuth, WSAPIKey wsapiKey, Uri absoluteUri, AsyncResultCallback<string> callback, Object state)
        {

            // The result is built up front so that synchronous failures and asynchronous ones both
            // reach the callback through the same object.
            AsyncResult<string> ar = new AsyncResult<string>(null, state);
            try
            {
                // Ensure the the given Uri is absolute using asserts
                if (!absoluteUri.IsAbsoluteUri)
                {
                    throw new Exception("URI must be absolute.");
                }

                // Ensure that the host of the niauth matches to absolute uri (compare the host exactly)
                if (niAuth.Host.Scheme != absoluteUri.Scheme || niAuth.Host.Host != absoluteUri.Host || niAuth.Host.Port != absoluteUri.Port)
                {
                    throw new Exception("Scheme, host and port must match between ni auth URI and absolute URI.");
                }

                // Create authenticated request.
                NIAuthHttpWebRequest req = (NIAuthHttpWebRequest)niAuth.CreateWebRequest(absoluteUri);
                // A null key sends the request unsigned, which is the case during login.
                if (wsapiKey != null)
                {
                    // Create header collection
                    WebHeaderCollection headers = req.Headers;

                    // Sign request if wsapiKey is specified using empty content (note the intenally this should not do anything with contnet)
                    wsapiKey.NIWSSignRequest(ref headers, "GET", absoluteUri.AbsolutePath, null);
                }

                // The callback runs on the response thread, not the UI thread, and the finally
                // block makes it run exactly once, on success or failure.
                req.BeginGetResponse((respAr) =>
                {
                    try
                    {
                        WebResponse resp = req.EndGetResponse(respAr);

                        // Disposes of response stream from response
                        using (Stream s = resp.GetResponseStream())
                        {
                            StreamReader sr = new StreamReader(s);
                            ar.SetSuccess(sr.ReadToEnd());
                        }
                    }
                    catch (WebException we)
                    {
                        // Signature failures are tagged only when a key was used, so unsigned
                        // requests never yield HTTPWebServiceDigitalSignatureException.
                        ar.SetError(FilterWebException(we, wsapiKey));
                    }
                    catch (Exception e)
                    {
                        ar.SetError(e);
                    }
                    finally
                    {
                        callback(ar);
                    }

                }, null);
            }
            catch (Exception e)
            {
                ar.SetError(e);
                callback(ar);
            }
        }

        /// <summary>
        /// Perform an asynchronous HTTP GET using ApplicationServer instance as context. This method works on both absolute and relative Uris. If a relative Uri is provided,
        /// the base of appServer will be used for authentication, hostname, and port.
        /// </summary>
        /// <param name="appServer">The application container that provides the context for the HTTP call.</param>
        /// <param name="uri">The absolute or relative</param>
        /// <param name="callback">The callback that</param>
        /// <param name="state"></param>
        public static void GETRequest(ApplicationServer appServer, Uri uri, AsyncResultCallback<string> callback, Object state)
        {
            try
            {
                if (uri.IsAbsoluteUri)
                {
                    // If absolute, call more specific absolute uri function
                    GETRequest(appServer.Auth, appServer.WSAPIKey, uri, callback, state);
                }
                else
                {
                    // If relative, grab base. The base should be fully qualified, so changing the path only should work.
                    UriBuilder ub = new UriBuilder(appServer.BaseUri);
                    // The path is replaced wholesale, so any path in BaseUri is dropped and a
                    // query or fragment in the relative string is treated as part of the path.
                    ub.Path = uri.OriginalString;

                    // Then could it a GET request with absolute Uri
                    GETRequest(appServer.Auth, appServer.WSAPIKey, ub.Uri, callback, state);
                }
            }
            catch (Exception e)
            {
                AsyncResult<string> ar = new AsyncResult<string>(null, state);
                ar.SetError(e);
                callback(ar);
            }
        }


        /// <summary>
        /// This method sends a POST request to the give web service URL with the given content and calls the callbck when it is has
        /// received either an error or a server response.
        /// </summary>
        /// <param name="niAuth">The authenticator to post the data with.</param>
        /// <param name="wsapiKey">
        /// The WSAPIKey to use for digital signatures (if provided null nothing will be done). 
        /// This can be set to null to avoid the digital signature if you are doing the initial authentication.
        /// </param>
        /// <param name="absoluteUri">The web service URL</param>
        /// <param name="contentType">The content type to use via the Content-Type header.</param>
        /// <param name="content">The content to sent the service</param>
        /// <param name="callback">The callback to call the request either errors o returns a value</param>
        /// <param name="state">The state to send with the AsyncResult</param>
        public static void POSTRequest(NIAuthenticator niAuth, WSAPIKey wsapiKey, Uri absoluteUri, string contentType, Stream content, AsyncResultCallback<string> callback, Object state)
        {
            AsyncResult<string> ar = new AsyncResult<string>(null, state);
            try
            {

                // Ensure the the given Uri is absolute using asserts
                if (!absoluteUri.IsAbsoluteUri)
                {
                    throw new Exception("URI must be absolute.");
                }

                // Ensure that the host of the niauth matches to absolute uri (compare the host exactly)
                if (niAuth.Host.Scheme != absoluteUri.Scheme || niAuth.Host.Host != absoluteUri.Host || niAuth.Host.Port != absoluteUri.Port)
                {
                    throw new Exception("Scheme, host and port must match between ni auth URI and absolute URI.");
                }

                // Create authenticated request.
                NIAuthHttpWebRequest req = (NIAuthHttpWebRequest)niAuth.CreateWebRequest(absoluteUri);
                req.Method = "POST";
                req.ContentType = contentType;

                // Only add digital signature if key is provided.
                if (wsapiKey != null)
                {
                    // Signing reads the content, so the stream must be seekable and its position
                    // restored, or CopyTo below would send nothing.
                    long oldIndex = content.Position;

                    // Create header collection
                    WebHeaderCollection headers = req.Headers;

                    // Sign request using the content
                    wsapiKey.NIWSSignRequest(ref headers, "POST", absoluteUri.AbsolutePath, content);

                    // Seeks the input buffer back to its original position since wsapiKey should have read it all on the stream
                    content.Seek(oldIndex - content.Position, SeekOrigin.Current);
                }

                // The content is copied from its current position, so a caller must not move the
                // stream until the callback runs.
                req.BeginGetRequestStream(delegate(IAsyncResult a)
                {
                    try
                    {
                        // Diposes of stream at the left of the using
                        using (Stream s = req.EndGetRequestStream(a))
                        {
                            // Copy data to the request stream
                            content.CopyTo(s);

                            // Flush & Close the request stream to release the http connection for other use
                            s.Flush();
                            // The request stream must be closed before BeginGetResponse or the
                            // request body is never completed.
                            s.Close();

                            // Being web request to receive the response asynchronously
                            req.BeginGetResponse((respAr) =>
                            {
                                try
                                {
                                    WebResponse resp = req.EndGetResponse(respAr);

                                    // Disposes of response stream from response
                                    using (Stream rs = resp.GetResponseStream())
                                    {
                                        StreamReader sr = new StreamReader(rs);
                                        ar.SetSuccess(sr.ReadToEnd());
                                    }
                                }
                                catch (WebException we)
                                {
                                    ar.SetError(FilterWebException(we, wsapiKey));
                                }
                                catch (Exception e)
                                {
                                    ar.SetError(e);
                                }
                                finally
                                {
                                    callback(ar);
                                }

                            }, null);
                        }
                    }
                    catch (Exception e)
                    {
                        ar.SetError(e);
                        callback(ar);
                    }
                }, null);
            }
            catch (Exception e)
            {
                ar.SetError(e);
                callback(ar);
            }
        }


        /// <summary>
        /// This method sends a POST request to the give web service URL with the given content and calls the callbck when it is has
        /// received either an error or a server response.
        /// </summary>
        /// <param name="appServer">The authenticator to post the data with.</param>
        /// <param name="uri">The web service URL</param>
        /// (if provided null nothing will be done).
        /// <param name="contentType">The content type to use via the Content-Type header.</param>
        /// <param name="content">The content to sent the service</param>
        /// <param name="callback">The callback to call the request either errors o returns a value</param>
        /// <param name="state">The state to send with the AsyncResult</param>
        public static void POSTRequest(ApplicationServer appServer, Uri uri, string contentType, Stream content, AsyncResultCallback<string> callback, Object state)
        {
            try
            {
                if (uri.IsAbsoluteUri)
                {
                    // If absolute, call more specific absolute uri function
                    POSTRequest(appServer.Auth, appServer.WSAPIKey, uri, contentType, content, callback, state);
                }
                else
                {
                    // If relative, grab base. The base should be fully qualified, so changing the path only should work.
                    UriBuilder ub = new UriBuilder(appServer.BaseUri);
                    ub.Path = uri.OriginalString;

                    // Then make a POST request with absolute Uri
                    POSTRequest(appServer.Auth, appServer.WSAPIKey, ub.Uri, contentType, content, callback, state);
                }
            }
            catch (Exception e)
            {
                AsyncResult<string> ar = new AsyncResult<string>(null, state);
                ar.SetError(e);
                callback(ar);
            }
        }

        /// <summary>
        /// This converts a WebException into an HTTPWebServiceException
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static WebException FilterWebException(WebException e, WSAPIKey requestWsApiKey)
        {
            WebException returnValue = e;
            try
            {
                // Only responses that are HttpWebResponse, meaning the server answered, are
                // wrapped; timeouts and DNS failures pass through unchanged.
                if (e.Response is HttpWebResponse)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)e.Response;
                    string reasonPhrase = httpResponse.Headers["Reason-Phrase"];

                    // extract the phrase
                    if (reasonPhrase != null)
                    {
                        // Seperat the reason phrase into tokens
                        var reasonTokens = new HashSet<string>(reasonPhrase.ToLower().Split(new char[]{' '}));
                        // A 403 whose phrase mentions x_ni_date, time and distant on a signed
                        // request is reported as clock skew so callers can handle it apart from
                        // other denials.
                        if(requestWsApiKey != null && httpResponse.StatusCode == HttpStatusCode.Forbidden && 
                            reasonTokens.Contains("x_ni_date") && reasonTokens.Contains("time") && reasonTokens.Contains("distant"))
                        {
                            returnValue = new HTTPWebServiceDigitalSignatureException(e.Message, e.InnerException, e.Status, httpResponse, reasonPhrase);
                        }
                        else
                        {
                            returnValue = new HTTPWebServiceException(e.Message, e.InnerException, e.Status, httpResponse, reasonPhrase);
                        }
                    }
                    else
                    {
                        returnValue = new HTTPWebServiceException(e.Message, e.InnerException, e.Status, httpResponse);
                    }
                }
            }
            catch (Exception)
            {
                returnValue = e;
            }
            return returnValue;
        }
    }
}
