/*
 * Builds the list of web services offered by a remote server by chaining asynchronous HTTP
 * requests, each reporting through an AsyncResult handed to a callback. Connect first fetches an
 * API key with the stored authenticator, then in parallel asks whether SSL is installed and which
 * application servers exist. For the entries "Application+" and "Application64+" it checks that
 * the server is enabled, reads its XML config to build an ApplicationServer with its own
 * authenticator and key, lists that server's user services and connects each one. TaskCounter
 * instances join the parallel branches, and the merged result replaces WebServicesList on the UI
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using System.Xml.XPath;
using WebServicesManagement.ViewModels;
using NationalInstruments.Security.Authentication.Client;

namespace WebServicesManagement.Models
{
    /// <summary>
    /// Holds the authenticator for the host it was built with and the observable list that Connect
    /// fills; every method other than Connect is a private step in that chain, and each passes its
    /// outcome on only through a callback.
    /// </summary>
    public class WebServicesManager
    {
        /// <summary>
        /// Backing store for WebServicesList; it is created once in the constructor and afterwards
        /// only cleared and refilled, so code holding this instance sees later updates.
        /// </summary>
        BulkObservableCollection<WebService> _WebServicesList;
        /// <summary>
        /// Authenticator for the host given to the constructor; its Host is the base URI for the
        /// sysadmin requests, and its login state and credentials are copied into each application
        /// server's own authenticator.
        /// </summary>
        NIAuthenticator _NIAuth;
        /// <summary>
        /// Written with the SSL-installed answer at the end of a successful Connect, on the
        /// dispatcher thread together with the list update.
        /// </summary>
        bool _IsSSLAvailable;

        /// <summary>
        /// Replaced only by the constructor; Connect changes the contents of the same instance
        /// instead of assigning a new one.
        /// </summary>
        public BulkObservableCollection<WebService> WebServicesList
        {
            get { return _WebServicesList; }
            private set { _WebServicesList = value; }
        }

        /// <summary>
        /// The list starts empty and stays empty until a Connect call succeeds.
        /// </summary>
        public WebServicesManager(NIAuthenticator niAuth)
        {
            _NIAuth = niAuth;
            WebServicesList = new BulkObservableCollection<WebService>();
        }
  
        /// <summary>
        /// A bool indicating whether SSL is installed on one of the application servers
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        void IsSSLInstalled(AsyncResultCallback<bool> callback, object state)
        {
            // The result starts as false and is filled only by the response callback, so callers
            // must read it through their callback rather than on return.
            AsyncResult<bool> ar = new AsyncResult<bool>(false, state);

            // Setting Path replaces any path on the host URI while keeping its scheme, host and
            // port.
            var builder = new UriBuilder(_NIAuth.Host) { Path = "LVWSSysAdmin/SSLInstalled" };
            WSHTTP.GETRequest(_NIAuth, null, builder.Uri, delegate(AsyncResult<string> respAr)
            {
                try
                {
                    string resp = respAr.GetResult();
                    // bool.Parse accepts true or false in any letter case; any other body throws,
                    // is recorded through SetError, and the finally block invokes the callback in
                    // both the success and the error case.
                    bool IsSSLInstalled = bool.Parse(resp);

                    ar.SetSuccess(IsSSLInstalled);
                }
                catch (Exception ex)
                {
                    ar.SetError(ex);
                }
                finally { callback(ar); }

            }, null);
        }
        /// <summary>
        /// An array of application server resource names
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        void GetWebServers(AsyncResultCallback<string[]> callback, object state)
        {
            // The value stays null when the request or the parsing fails.
            AsyncResult<string[]> ar = new AsyncResult<string[]>(null, state);

            var builder = new UriBuilder(_NIAuth.Host) { Path = "LVWSSysAdmin/WebServers" };
            WSHTTP.GETRequest(_NIAuth, null, builder.Uri, delegate(AsyncResult<string> respAr)
            {
                try
                {
                    string resp = respAr.GetResult();
                    char[] newLineTokens = { '\n', '\r' };
                    // Splitting on both CR and LF with empty entries removed handles either
                    // line-ending style: a body of "Application+\r\nApplication64+\r\n" gives
                    // exactly two names and no blank entries.
                    string[] webServersList = resp.Split(newLineTokens, StringSplitOptions.RemoveEmptyEntries);

                    ar.SetSuccess(webServersList);
                }
                catch (Exception ex)
                {
                    ar.SetError(ex);
                }
                finally { callback(ar); }

            }, null);
        }
        /// <summary>
        /// A bool representing whether a application server resource name has been enabled by the user
        /// </summary>
        /// <param name="name">An application server resource name</param>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        void IsApplicationServerEnabled(string name, AsyncResultCallback<bool> callback, object state)
        {
            AsyncResult<bool> ar = new AsyncResult<bool>(false, state);

            // The name goes into the path exactly as passed, so Connect sends the bare names
            // "Application" and "Application64" here.
            var builder = new UriBuilder(_NIAuth.Host) { Path = "LVWSSysAdmin/WebServers/" + name + "/IsEnabled" };
            WSHTTP.GETRequest(_NIAuth, null, builder.Uri, delegate(AsyncResult<string> respAr)
            {
                try
                {
                    string resp = respAr.GetResult();
                    // Same parsing rule as the SSL query: any body other than true or false
                    // becomes an error for the caller.
                    bool IsEnabled = bool.Parse(resp);

                    ar.SetSuccess(IsEnabled);
                }
                catch (Exception ex)
                {
                    ar.SetError(ex);
                }
                finally { callback(ar); }
            }, null);
        }
        /// <summary>
        /// An ApplicationServer object pointed at an application server resource name
        /// </summary>
        /// <param name="name">An application server resource name</param>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        void GetApplicationServer(string name, AsyncResultCallback<ApplicationServer> callback, object state)
        {
            AsyncResult<ApplicationServer> ar = new AsyncResult<ApplicationServer>(null, state);
            // The server object is created before the request so that the response callback can
            // fill in its port, SSL flag, authenticator and later its API key.
            ApplicationServer nAppServer = new ApplicationServer(name);

            var builder = new UriBuilder(_NIAuth.Host) { Path = "LVWSSysAdmin/WebServers/" + name + "/Config" };
            WSHTTP.GETRequest(_NIAuth, null, builder.Uri, delegate(AsyncResult<string> respAr)
            {
                try
                {
                    string resp = respAr.GetResult();
                    // The config must contain /WebServerConfig/GlobalDirectives/Ports/Listen with
                    // a numeric value; if that element is missing the selection gives null,
                    // reading Value throws, and the catch reports the error.
                    XDocument wsConfig = XDocument.Parse(resp);

                    // uses Listen directive as default port
                    int nPort = int.Parse(wsConfig.XPathSelectElement("/WebServerConfig/GlobalDirectives/Ports/Listen").Value);

                    // Selects every VirtualHost that has an SSL child whose Enabled attribute is
                    // exactly 'true'; the XPath comparison is case-sensitive, so "True" does not
                    // match.
                    var SSLenabled = wsConfig.XPathSelectElements("/WebServerConfig/VirtualHost[SSL[@Enabled='true']]");

                    // an SSL-enabled virtual host has been found
                    if (SSLenabled.Count() > 0)
                    {
                        // This is uses the first virtual host on the list
                        var HostPort = (from attr in SSLenabled.First().Attributes() where attr.Name == "HostPort" select attr.Value).Single();
                        // HostPort is the HostPort attribute of the first matching VirtualHost;
                        // Single throws if that element lacks it, which ends the whole request
                        // with an error. For example HostPort="8443" gives SSLPort 8443.
                        nAppServer.SSLPort = int.Parse(HostPort);
                        nAppServer.IsSSLAvailable = true;
                    }
                    else
                    {
                        // -1 marks that no SSL-enabled virtual host was found in the config.
                        nAppServer.SSLPort = -1;
                        nAppServer.IsSSLAvailable = false;
                    }

                    // update the NIAuthenticator instance to point to the port
                    if (string.Equals(_NIAuth.Host.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only scheme and host are kept from the stored URI; the port comes from
                        // the config. With Listen 8080 and an SSL HostPort of 8443, an https host
                        // gives an authenticator on https port 8443 and an http host gives one on
                        // http port 8080.
                        nAppServer.Auth = new NIAuthenticator(new UriBuilder { Scheme = _NIAuth.Host.Scheme, Host = _NIAuth.Host.Host, Port = nAppServer.SSLPort }.Uri);
                    }
                    else
                    {
                        nAppServer.Auth = new NIAuthenticator(new UriBuilder { Scheme = _NIAuth.Host.Scheme, Host = _NIAuth.Host.Host, Port = nPort }.Uri);
                    }

                    // copy the log-in status
                    if (_NIAuth.LoggedIn)
                    {
                        // Credentials are copied so the new authenticator can log in to the
                        // application server's port on its own before the key is fetched.
                        nAppServer.Auth.Username = _NIAuth.Username;
                        nAppServer.Auth.Password = _NIAuth.Password;
                        GetApplicationServer_LogInApiKey(ar, callback, nAppServer);
                    }
                    else
                    {
                        // Here the key is requested with the new authenticator, which has not
                        // logged in.
                        GetApplicationServer_ApiKey(ar, callback, nAppServer);
                    }

                }
                catch (Exception ex)
                {
                    // Only the failure path calls the callback here; on success the helper called
                    // above takes over invoking it.
                    ar.SetError(ex);
                    callback(ar);
                }
            }, null);
        }
        /// <summary>
        /// A ApplicationServer object pointed at an application server resource log-in (if the user was logged in to the service locator)
        /// </summary>
        /// <param name="ar"></param>
        /// <param name="callback"></param>
        /// <param name="nAppServer"></param>
        void GetApplicationServer_LogInApiKey(AsyncResult<ApplicationServer> ar, AsyncResultCallback<ApplicationServer> callback, ApplicationServer nAppServer)
        {
            // Declared as null first so the lambda can refer to its own delegate; the same
            // delegate is passed to LoginAsync as user state and read back from evtArgs.UserState
            // to unsubscribe.
            NIAuthenticator.LoginCompletedEventHandler nNiAuthLoginComplete = null;
            nNiAuthLoginComplete = (object sender, LoginCompletedEventArgs evtArgs) =>
                                       {
                                           try
                                           {
                                               // Removing the handler first means a later login on
                                               // the same authenticator will not run this chain
                                               // again.
                                               nAppServer.Auth.LoginCompleted -= (NIAuthenticator.LoginCompletedEventHandler)evtArgs.UserState;

                                               if (!nAppServer.Auth.LoggedIn)
                                               {
                                                   // A completed login that leaves LoggedIn false
                                                   // becomes an error, so the API key is requested only
                                                   // after a successful login.
                                                   throw new Exception("Log-in failed.");
                                               }

                                               GetApplicationServer_ApiKey(ar, callback, nAppServer);
                                           }
                                           catch (Exception ex)
                                           {
                                               ar.SetError(ex);
                                               callback(ar);
                                           }
                                       };

            try
            {
                // The handler is attached before LoginAsync starts, so a completion raised during
                // that call is not missed.
                nAppServer.Auth.LoginCompleted += nNiAuthLoginComplete;
                nAppServer.Auth.LoginAsync(nNiAuthLoginComplete);
            }
            catch (Exception ex)
            {
                ar.SetError(ex);
                callback(ar);
            }
        }
        /// <summary>
        /// An ApplicationServer object pointed at an application server resource api key
        /// </summary>
        /// <param name="ar"></param>
        /// <param name="callback"></param>
        /// <param name="nAppServer"></param>
        void GetApplicationServer_ApiKey(AsyncResult<ApplicationServer> ar, AsyncResultCallback<ApplicationServer> callback, ApplicationServer nAppServer)
        {
            // The key is requested with the server's own authenticator, so it is tied to that
            // server's scheme, host and port rather than the stored host.
            WSAPIKey.GetKey(nAppServer.Auth, delegate(AsyncResult<WSAPIKey> wsApiKeyAr)
                                                 {
                                                     try
                                                     {
                                                         WSAPIKey nApiKey = wsApiKeyAr.GetResult();
                                                         nAppServer.WSAPIKey = nApiKey;
                                                         // The ApplicationServer is handed back only once it
                                                         // has both its authenticator and its API key.
                                                         ar.SetSuccess(nAppServer);
                                                     }
                                                     catch (Exception ex)
                                                     {
                                                         ar.SetError(ex);
                                                     }
                                                     finally
                                                     {
                                                         callback(ar);
                                                     }
                                                 }, null);
        }
        /// <summary>
        /// A collection of web services
        /// </summary>
        /// <param name="appServer">An ApplicationServer to get the collection from</param>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        void GetServices(ApplicationServer appServer, AsyncResultCallback<Collection<WebService>> callback, object state)
        {
            AsyncResult<Collection<WebService>> ar = new AsyncResult<Collection<WebService>>(null, state);

            // Unlike the other requests, this one passes the ApplicationServer and a relative
            // path, so the request goes to that server rather than to the stored host.
            WSHTTP.GETRequest(appServer, new Uri("/LVWSSysAdmin/GetAllUserServices", UriKind.Relative), delegate(AsyncResult<string> respAr)
            {
                try
                {
                    string respContent = respAr.GetResult();
                    XDocument respDoc = XDocument.Parse(respContent);
                    // Each WSName element under UserServices becomes one WebService; a document
                    // with none gives an empty collection.
                    IEnumerable<XElement> respWSElements = respDoc.XPathSelectElements("/UserServices/WSName");
                    Collection<WebService> services = new Collection<WebService>();

                    foreach (XElement wsElement in respWSElements)
                    {
                        // Services from a server whose name ends in "64" get " (64-bit)" appended
                        // to the second argument: on Application64 a service "Calc" gets "Calc
                        // (64-bit)" while the first argument stays "Calc".
                        WebService service = new WebService(wsElement.Value,
                                                            appServer.Name.EndsWith("64") ? wsElement.Value + " (64-bit)" : wsElement.Value,
                                                            appServer);
                        services.Add(service);
                    }

                    // connect to services to get a list of operations for each web service
                    TaskCounter connectServiceTc = new TaskCounter(respWSElements.Count() + 1);
                    // The counter started at one more than the number of services; each Connect
                    // callback ends one task and the EndTask below ends the extra one. With three
                    // services it starts at 4.
                    foreach (WebService ws in services)
                    {
                        ws.Connect(delegate(AsyncResult wsConnAr)
                        {
                            try
                            {
                                // GetResult is called only to surface a connection failure; a
                                // failed service records its error on the shared result, and the
                                // remaining connections still end their tasks.
                                wsConnAr.GetResult();
                            }
                            catch (Exception ex)
                            {
                                ar.SetError(ex);
                            }
                            finally
                            {
                                connectServiceTc.EndTask();
                            }
                        }, null);
                    }

                    // waiting for the connections to end before returning services
                    connectServiceTc.BusyStatusChanged += delegate(IPublicTaskCounter sender, int diff, int total, bool isBusy)
                                                              {
                                                                  // A recorded error wins over success: if any service
                                                                  // failed to connect, the callback receives that
                                                                  // error instead of the collection.
                                                                  if (ar.State == AsyncResultState.UNSET)
                                                                  {
                                                                      ar.SetSuccess(services);
                                                                  }
                                                                  callback(ar);
                                                              };
                    // Ending the reserved task last means the handler above is attached before the
                    // count can run out, even when the server lists no services.
                    connectServiceTc.EndTask();

                }
                catch (Exception ex)
                {
                    ar.SetError(ex);
                    callback(ar);
                }
            }, null);
        }
        /// <summary>
        /// A collection of web services
        /// </summary>
        /// <param name="appSrvName">An application server resource to get the collection of services from</param>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        void GetAllServiceIfEnabled(string appSrvName, AsyncResultCallback<Collection<WebService>> callback, object state)
        {
            // The whole chain is enabled check, then config and key, then service listing; each
            // stage starts only after the one before succeeded.
            AsyncResult<Collection<WebService>> ar = new AsyncResult<Collection<WebService>>(null, state);

            IsApplicationServerEnabled(appSrvName, delegate(AsyncResult<bool> appSrvEnabledAr)
            {
                try
                {
                    bool bIsEnabled = appSrvEnabledAr.GetResult();
                    // A disabled server is not an error; it gives an empty collection, so Connect
                    // can merge it like any other result.
                    if (bIsEnabled)
                    {
                        GetApplicationServer(appSrvName, delegate(AsyncResult<ApplicationServer> nApplicationServerAr)
                        {
                            ApplicationServer nApplicationServer;
                            try
                            {
                                // GetResult rethrows the error from GetApplicationServer, so a
                                // failed config read or login skips GetServices and goes to the
                                // catch below.
                                nApplicationServer = nApplicationServerAr.GetResult();

                                GetServices(nApplicationServer, delegate(AsyncResult<Collection<WebService>> wsCollAr)
                                {
                                    try
                                    {
                                        Collection<WebService> wsColl = wsCollAr.GetResult();
                                        // Whether GetServices succeeds or fails, its outcome is
                                        // copied onto this call's result and the finally block
                                        // invokes the callback.
                                        ar.SetSuccess(wsColl);
                                    }
                                    catch (Exception ex)
                                    {
                                        ar.SetError(ex);
                                    }
                                    finally
                                    {
                                        callback(ar);
                                    }
                                }, null);
                            }
                            catch (Exception ex)
                            {
                                ar.SetError(ex);
                                callback(ar);
                            }
                        }, null);
                    }
                    else
                    {
                        // Reported as success with no services, so Connect adds nothing for this
                        // server.
                        ar.SetSuccess(new Collection<WebService>());
                        callback(ar);
                    }

                }
                catch (Exception ex)
                {
                    ar.SetError(ex);
                    callback(ar);
                }
            }, null);
        }   
        /// <summary>
        /// Populate the WebServicesManager.WebServicesList
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        public void Connect(AsyncResultCallback callback, object state)
        {
            // One untyped result is shared by every branch below; a failing branch records its
            // error on it, and the later state checks report that error instead of updating the
            // list.
            AsyncResult ar = new AsyncResult(state);

            WSAPIKey nWsAPIKey = null;
            // The key request with the stored authenticator must succeed before anything else is
            // asked; if it fails, GetResult throws into the final catch.
            WSAPIKey.GetKey(_NIAuth, delegate(AsyncResult<WSAPIKey> wsapiKeyAr)
              {
                  try
                  {
                      nWsAPIKey = wsapiKeyAr.GetResult();

                      // The two requests take one count each, and the third is reserved for the
                      // EndTask at the end of this block, which runs after the BusyStatusChanged
                      // handler is attached.
                      TaskCounter sslInstalledGetWebServersTaskCounter = new TaskCounter(3);
                      // These locals are written by the two callbacks and read only inside the
                      // handler, after both callbacks have ended their tasks.
                      bool nIsSSLAvailable = false;
                      string[] nWebServersList = null;
                      IsSSLInstalled(delegate(AsyncResult<bool> sslAr)
                  {
                      try
                      {
                          nIsSSLAvailable = sslAr.GetResult();
                      }
                      catch (Exception ex)
                      {
                          ar.SetError(ex);
                      }
                      finally
                      {
                          sslInstalledGetWebServersTaskCounter.EndTask();
                      }
                  }, null);
                      GetWebServers(delegate(AsyncResult<string[]> webServersAr)
                  {
                      try
                      {
                          nWebServersList = webServersAr.GetResult();
                      }
                      catch (Exception ex)
                      {
                          ar.SetError(ex);
                      }
                      finally
                      {
                          sslInstalledGetWebServersTaskCounter.EndTask();
                      }
                  }, null);

                      sslInstalledGetWebServersTaskCounter.BusyStatusChanged += delegate(IPublicTaskCounter sender, int diff, int total, bool isBusy)
                                                           {
                                                               // If either query failed, the error is reported now
                                                               // and nWebServersList, which may still be null, is
                                                               // never read.
                                                               if (ar.State != AsyncResultState.UNSET)
                                                               {
                                                                   callback(ar);
                                                                   return;
                                                               }

                                                               // Same pattern for the two optional servers: each
                                                               // branch, or its skip, ends one task, and the
                                                               // reserved third count is ended after the handler
                                                               // below is attached.
                                                               TaskCounter webServicesTaskCounter = new TaskCounter(3);
                                                               Collection<WebService> nWebServicesColl = new Collection<WebService>();
                                                               // Only an exact list entry "Application+" starts the
                                                               // query, which then uses the name without the
                                                               // trailing plus; without that entry the task is
                                                               // ended at once.
                                                               if (nWebServersList.Contains("Application+"))
                                                               {
                                                                   GetAllServiceIfEnabled("Application", delegate(AsyncResult<Collection<WebService>> wsCollAr)
                                                              {
                                                                  try
                                                                  {
                                                                      Collection<WebService> wsColl = wsCollAr.GetResult();
                                                                      // The two server branches may complete at the same
                                                                      // time, so additions to the shared collection are
                                                                      // locked on the collection itself.
                                                                      lock (nWebServicesColl)
                                                                      {
                                                                          foreach (WebService ws in wsColl)
                                                                          {
                                                                              nWebServicesColl.Add(ws);
                                                                          }
                                                                      }
                                                                  }
                                                                  catch (Exception ex)
                                                                  {
                                                                      ar.SetError(ex);
                                                                  }
                                                                  finally
                                                                  {
                                                                      webServicesTaskCounter.EndTask();
                                                                  }
                                                              }, null);
                                                               }
                                                               else
                                                               {
                                                                   webServicesTaskCounter.EndTask();
                                                               }

                                                               // Same rule for the exact entry "Application64+";
                                                               // GetServices gives the services of this server the
                                                               // 64-bit display suffix.
                                                               if (nWebServersList.Contains("Application64+"))
                                                               {
                                                                   GetAllServiceIfEnabled("Application64", delegate(AsyncResult<Collection<WebService>> wsCollAr)
                                                                {
                                                                    try
                                                                    {
                                                                        Collection<WebService> wsColl = wsCollAr.GetResult();
                                                                        lock (nWebServicesColl)
                                                                        {
                                                                            foreach (WebService ws in wsColl)
                                                                            {
                                                                                nWebServicesColl.Add(ws);
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        ar.SetError(ex);
                                                                    }
                                                                    finally
                                                                    {
                                                                        webServicesTaskCounter.EndTask();
                                                                    }
                                                                }, null);
                                                               }
                                                               else
                                                               {
                                                                   webServicesTaskCounter.EndTask();
                                                               }

                                                               webServicesTaskCounter.BusyStatusChanged += delegate(IPublicTaskCounter sender2, int diff2,
                                                                                                                    int total2, bool isBusy2)
                                                                                                               {
                                                                                                                   // An error from either server branch is reported
                                                                                                                   // here and the list keeps its previous contents.
                                                                                                                   if (ar.State != AsyncResultState.UNSET)
                                                                                                                   {
                                                                                                                       callback(ar);
                                                                                                                       return;
                                                                                                                   }

                                                                                                                   // The observable list is replaced through the UI
                                                                                                                   // dispatcher, so Clear and AddAll run on that
                                                                                                                   // thread, and the callback also runs there, after
                                                                                                                   // the list has changed.
                                                                                                                   Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                                                                                   {
                                                                                                                       try
                                                                                                                       {
                                                                                                                           _IsSSLAvailable = nIsSSLAvailable;
                                                                                                                           // Clearing first drops the services from an earlier
                                                                                                                           // Connect; if neither server is listed or enabled,
                                                                                                                           // the list ends up empty. The order of entries
                                                                                                                           // follows the order in which the two branches
                                                                                                                           // finished.
                                                                                                                           WebServicesList.Clear();
                                                                                                                           WebServicesList.AddAll(nWebServicesColl);
                                                                                                                           ar.SetSuccess();
                                                                                                                       }
                                                                                                                       catch (Exception ex)
                                                                                                                       {
                                                                                                                           ar.SetError(ex);
                                                                                                                       }
                                                                                                                       finally
                                                                                                                       {
                                                                                                                           callback(ar);
                                                                                                                       }
                                                                                                                   });
                                                                                                               };
                                                               // Releases the reserved count only now that the
                                                               // handler above is attached.
                                                               webServicesTaskCounter.EndTask();
                                                           };
                      // Releases the reserved count of the first counter after its handler is
                      // attached, so the handler cannot miss the end of the two queries.
                      sslInstalledGetWebServersTaskCounter.EndTask();

                  }
                  catch (Exception ex)
                  {
                      // Reached when the API key request failed or the setup above threw; the
                      // error is reported straight away.
                      ar.SetError(ex);
                      callback(ar);
                  }
              }, null);
        }
    }
}
