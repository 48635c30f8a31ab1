/*
 * Holds a web-service API key (access ID, secret ID and timestamp window), signs HTTP requests
 * with it, and fetches it from the server. The public GetKey first obtains an encryption key from
 * NIAuthenticator, either directly when logged in or by opening one and closing it afterwards. The
 * private GetKey then downloads an AES-encrypted key, decrypts it and builds a WSAPIKey. Both
 * results and failures reach the caller through an AsyncResult passed to the callback, and
 * failures are wrapped in GetKeyFailureException. NIWSSignRequest uses AccessID and SecretID to
 * write the X-NI-AUTHENTICATION and X-NI-DATE headers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

using NationalInstruments.Security.Authentication.Client;

namespace WebServicesManagement.Models
{
    public class WSAPIKey
    {
        public byte[] AccessID { get; private set; }
        public byte[] SecretID { get; private set; }
        public TimeSpan ValidTimestampWindow { get; private set; }

        /// <summary>
        /// Only null IDs are rejected, with ArgumentException; empty arrays are accepted, and so is
        /// any window, including zero or negative.
        /// </summary>
        public WSAPIKey(byte[] accessId, byte[] secretId, TimeSpan validTimestampWindow)
        {
            if (accessId == null)
                throw new ArgumentException("The access ID cannot be NULL.");
            AccessID = accessId;

            if (secretId == null)
                throw new ArgumentException("The secret ID cannot be NULL.");
            SecretID = secretId;

            ValidTimestampWindow = validTimestampWindow;
        }


        /// <summary>
        /// Signs with UTF-8 and the current local time, which the private overload converts to UTC.
        /// Passing null content produces an NIWS header whose signature covers no body.
        /// </summary>
        public void NIWSSignRequest(ref WebHeaderCollection headers, string method, string urlPath, Stream content)
        {
            NIWSSignRequest(ref headers, method, urlPath, content, Encoding.UTF8, DateTime.Now);
        }

        /// <summary>
        /// The encoding parameter applies only to the final string to be signed. The MD5 of the
        /// secret ID is always computed over UTF-8.
        /// </summary>
        private void NIWSSignRequest(ref WebHeaderCollection headers, string method,
            string urlPath, Stream content, System.Text.Encoding encoding, DateTime signDt)
        {
            // Generate a timestamp for the signing purposes
            signDt = signDt.ToUniversalTime();
            // The same string is both signed and sent in X-NI-DATE, so the two must stay
            // identical. InvariantCulture keeps the digits and separators fixed whatever the
            // user's locale.
            string timestamp = signDt.ToString("yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture);

            // retrieve access id as a string
            string accessId = Convert.ToBase64String(AccessID);

            // retrieved encrypted secret id as a string
            string encryptedSecretId = Convert.ToBase64String(SecretID);

            // md5 the encrypted secret id
            byte[] encryptedSecretIdMd5Bytes = MD5Core.GetHash(encryptedSecretId, Encoding.UTF8);

            // get the string version of the md5 sum
            string encryptedSecretIdMd5 = HexEncode(encryptedSecretIdMd5Bytes, false);

            // create the initial string which consists of:
            //       method + urlPath + timestamp + accessId + encryptedSecretIdMd5
            // which will later be fed into the client string
            StringBuilder sb = new StringBuilder();
            // The pieces are joined with no separator, so their order is part of the signature;
            // reordering these appends changes every hash produced.
            sb.Append(method);
            sb.Append(urlPath);
            sb.Append(timestamp);
            sb.Append(accessId);
            sb.Append(encryptedSecretIdMd5);

            // determine whether we are using the content as well in the signing process
            string niHeader = null;
            if (null != content)
            {
                // NIWS2 marks signatures that also cover the body. The content hash is appended
                // last, after the secret ID hash.
                niHeader = "NIWS2";

                // retrieve the content md5 and hex encode it
                byte[] contentMd5Bytes = MD5Core.GetHash(content);
                string contentMd5 = HexEncode(contentMd5Bytes, false);
                sb.Append(contentMd5);
            }
            else
            {
                // if no content is specified just stick with NIWS
                niHeader = "NIWS";
            }

            // finalize the to be signed string
            String toBeSigned = sb.ToString();

            // retrieved the encoded toBeSigned
            Byte[] encodedToBeSigned = encoding.GetBytes(toBeSigned);

            // create a sha256 hash from the client string
            SHA256Managed sha256 = new SHA256Managed();
            // SHA-256 gives 32 bytes, which Base64 turns into 44 characters for the header.
            byte[] signedHash = sha256.ComputeHash(encodedToBeSigned);

            // encode as base64 the signedHash
            string signedHashBase64 = Convert.ToBase64String(signedHash);

            // set the headers
            headers["X-NI-AUTHENTICATION"] = String.Format("{0} {1}:{2}", niHeader, accessId, signedHashBase64);
            // The header set above has the form "NIWS accessId:hash" or "NIWS2 accessId:hash". The
            // headers object is modified in place. SecretID's bytes never appear in either header;
            // it contributes only through its hash.
            headers["X-NI-DATE"] = timestamp;
        }

        /// <summary>
        /// Writes two hex digits per byte, so the result is twice the array's length. Signing
        /// passes false to get lowercase, e.g. byte 10 becomes "0a" rather than "0A".
        /// </summary>
        private static string HexEncode(byte[] byteArr, bool toUppercase = true)
        {
            StringBuilder sb = new StringBuilder(byteArr.Length * 2);
            foreach (byte b in byteArr)
                sb.AppendFormat(toUppercase == true ? "{0:X2}" : "{0:x2}", b);
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the errors reported by both GetKey methods, so callers see one exception type with
        /// the cause kept as InnerException.
        /// </summary>
        public class GetKeyFailureException : Exception
        {
            public GetKeyFailureException(Exception innerException)
                : base("Failed to acquire WS API key.", innerException)
            {
            }
        }

        /// <summary>
        /// When niAuth is already logged in, its Key is used and the callback goes straight to the
        /// private overload. Otherwise an encryption key is opened, used for the fetch and closed
        /// before the callback sees the result.
        /// </summary>
        public static void GetKey(NIAuthenticator niAuth,
                                  AsyncResultCallback<WSAPIKey> callback,
                                  object state)
        {
            // This result object is used only on the open/close path and for synchronous failures.
            // On the logged-in path the private overload reports through its own.
            var ar = new AsyncResult<WSAPIKey>(null, state);

            try
            {
                if (niAuth.LoggedIn)
                    GetKey(niAuth: niAuth,
                           encryptionKey: niAuth.Key,
                           callback: callback,
                           state: state);
                else
                {
                    // Opening is asynchronous. The lambda runs when it completes and chains the
                    // fetch, so closing can start only after the key has been downloaded.
                    niAuth.BeginOpenEncryptKey(
                        niAuthEncKeyAr =>
                        {
                            try
                            {
                                var encKey = niAuth.EndOpenEncryptKey(niAuthEncKeyAr);

                                // A null key becomes an error here, before any request is made.
                                if (null == encKey)
                                    throw new Exception("NIAuthenticator.EndOpenEncryptKey() returned a NULL key");

                                GetKey(
                                    niAuth,
                                    encKey,
                                    (wsapiKeyAr) =>
                                    {
                                        try
                                        {
                                            // GetResult is read before closing. If the fetch
                                            // reported an error, control goes to the catch below
                                            // instead of closing the key.
                                            var wsApiKey = wsapiKeyAr.GetResult();
                                            niAuth.BeginCloseEncryptKey(
                                                closeEncKeyAr =>
                                                {
                                                    try
                                                    {
                                                        niAuth.EndCloseEncryptKey(closeEncKeyAr);
                                                        // Success is reported only after the encryption key
                                                        // has been closed. A failure while closing turns the
                                                        // whole call into an error even though a key was
                                                        // fetched.
                                                        ar.SetSuccess(wsApiKey);
                                                    }
                                                    catch (Exception x)
                                                    {
                                                        ar.SetError(new GetKeyFailureException(x));
                                                    }
                                                    finally
                                                    {
                                                        // The finally block makes the callback run whether
                                                        // closing succeeded or failed.
                                                        callback(ar);
                                                    }
                                                },
                                                null);
                                        }
                                        catch (Exception x)
                                        {
                                            ar.SetError(new GetKeyFailureException(x));
                                            callback(ar);
                                        }
                                    },
                                    null);
                            } // try
                            catch (Exception x)
                            {
                                ar.SetError(new GetKeyFailureException(x));
                                callback(ar);
                            } // catch
                        }, // fn
                        null);
                }
            } // try
            catch (Exception x)
            {
                // Catches synchronous failures, such as those thrown while starting the open or
                // the logged-in fetch.
                ar.SetError(new GetKeyFailureException(x));
                callback(ar);
            } // catch
        } // function GetKey

        /// <summary>
        /// Downloads the key from /LVWSSysAdmin/WSAPIKey on niAuth.Host and decrypts it with AES,
        /// using the SHA-256 hash of encryptionKey as the key. On success the callback receives a
        /// WSAPIKey, otherwise a GetKeyFailureException.
        /// </summary>
        private static void GetKey(NIAuthenticator niAuth,
                                   byte[] encryptionKey,
                                   AsyncResultCallback<WSAPIKey> callback,
                                   object state)
        {
            var ar = new AsyncResult<WSAPIKey>(null, state);
            
            try
            {
                // UriBuilder keeps the scheme, host and port of niAuth.Host and replaces only the
                // path.
                var wsapikeyReq = (NIAuthHttpWebRequest)niAuth.CreateWebRequest(
                    new UriBuilder(niAuth.Host) {
                        Path = "/LVWSSysAdmin/WSAPIKey"
                    }.Uri);

                wsapikeyReq.BeginGetResponse(
                    wsapikeyAr =>
                    {
                        try
                        {
                            var resp = (HttpWebResponse)wsapikeyReq.EndGetResponse(wsapikeyAr);
                            using (var respStream = resp.GetResponseStream())
                            {
                                // SHA-256 always yields 32 bytes, so an encryptionKey of any
                                // length maps to a 256-bit AES key.
                                var encryptionKeyHash =
                                    new SHA256Managed().ComputeHash(encryptionKey);

                                var aes = new AesManaged() {
                                    Key = encryptionKeyHash
                                };

                                // BlockSize is in bits, and AES uses 128-bit blocks, so this gives
                                // 16 bytes.
                                int blockSize = aes.BlockSize / 8;

                                var iv = new byte[blockSize];
                                // The response begins with the IV in plain form. It must be read
                                // before the CryptoStream wraps the stream, so that decryption
                                // starts at the ciphertext.
                                respStream.Read(iv, 0, blockSize);

                                aes.IV = iv;

                                using (var csDecrypt = new CryptoStream(respStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                                {
                                    // The decrypted text must be three colon-separated fields: the
                                    // Base64 access ID, the Base64 secret ID and the timestamp
                                    // window in seconds.
                                    var apiKeyParts = new StreamReader(csDecrypt).ReadToEnd().Split(':');

                                    if (apiKeyParts.Length != 3)
                                        throw new Exception("Invalid number of item returned.");

                                    // Each ID must be exactly 44 Base64 characters before any
                                    // decoding is attempted.
                                    if (apiKeyParts[0].Length != 44)
                                        throw new Exception("Invalid access id length.");

                                    byte[] accessId = null;
                                    try
                                    {
                                        accessId = Convert.FromBase64String(apiKeyParts[0]);
                                    }
                                    catch (Exception x)
                                    {
                                        throw new Exception("Unable to decode access id.", x);
                                    }

                                    if (apiKeyParts[1].Length != 44)
                                        throw new Exception("Invalid secret id length.");
                                    
                                    byte[] secretId = null;
                                    try
                                    {
                                        secretId = Convert.FromBase64String(apiKeyParts[1]);
                                    }
                                    catch (Exception x)
                                    {
                                        throw new Exception("Unable to decode secret id.", x);
                                    }

                                    TimeSpan validTimestampWindow = TimeSpan.Zero;
                                    try
                                    {
                                        // The third field is whole seconds, e.g. "300" gives a
                                        // five-minute window. Text that is not numeric or is out
                                        // of range fails here.
                                        validTimestampWindow = new TimeSpan(0, 0, int.Parse(apiKeyParts[2]));
                                    }
                                    catch (Exception x)
                                    {
                                        throw new Exception("Invalid time span.", x);
                                    }

                                    ar.SetSuccess(
                                        new WSAPIKey(accessId, secretId, validTimestampWindow));
                                } // using
                            } // using
                        } // try
                        catch (Exception x)
                        {
                            ar.SetError(new GetKeyFailureException(x));
                        } // catch
                        finally
                        {
                            // Runs from finally whether decoding succeeded or failed, so the async
                            // path always hands the callback a result object.
                            callback(ar);
                        }
                    },
                    null);
            } // try
            catch (Exception x)
            {
                
                // Reached when creating or starting the request throws synchronously. The callback
                // then runs on the calling thread.
                ar.SetError(new GetKeyFailureException(x));
                callback(ar);
            } // catch
        } // fn GetKey
    }
}
