/*
 * Connects to a storage policy (SPBM) endpoint by reusing an existing server session cookie, then
 * lists or looks up storage profiles, logging failures to a file and returning a fallback value.
 * ConnectToPBMS must succeed first, because it builds the proxy, the service instance reference
 * and the service content from which both profile methods read the profile manager. Profile ids
 * and profiles are cached in shared fields together with the category they were queried with, so
 * each profile method refetches when the other one last filled the cache. DisconnectToPBMS
 * disposes the proxy and clears the caches so that the next connect starts fresh.
 */
using System;
using System.IO;
using System.Web.Services.Protocols;
using System.Net;
using Vim25Api;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Description;
using System.ServiceModel;
using Microsoft.Win32;

namespace VCB_COM_4_0
{
    /// <summary>
    /// Holds at most one SPBM connection per instance, and all members other than the two static
    /// helpers share its state.
    /// </summary>
    [Serializable]
    public class VMStoragePolicyManager
    {
        // pbm relevant
        protected PbmService pbmService = null;
        /// <summary>
        /// Set only by a successful ConnectToPBMS; until then both profile methods fail on reading
        /// its profileManager and return their error values.
        /// </summary>
        protected PbmServiceInstanceContent pbmServiceContent;
        /// <summary>
        /// Built lazily by GetPbmServiceInstanceReference and cleared on disconnect or on a failed
        /// connect.
        /// </summary>
        protected ManagedObjectReference pbmSvcInstRef = null;
        /// <summary>
        /// Public cache shared by both profile methods; setting it or pbmProfiles to null forces
        /// the next lookup to query the server again.
        /// </summary>
        public PbmProfileId[]   pbmProfileIds = null;
        public PbmProfile[] pbmProfiles = null;
        // Category the cached profiles were queried with: null for every category.
        protected string pbmProfilesCategory = null;

        protected string spbmUrl;

        
        public string GetSpbmURL(string vcUrl)
        {
          
            try
            {
                return vcUrl.Replace("/sdk", "/pbm");
            }
            catch(Exception)
            {
                throw new Exception("exception during get SPBM url");
            }
        }
       

        protected ManagedObjectReference GetPbmServiceInstanceReference()
        {

            // Created once with a fixed type and value and then reused until a disconnect or a
            // failed connect clears it.
            if(pbmSvcInstRef == null)
            {
                pbmSvcInstRef = new ManagedObjectReference();
                pbmSvcInstRef.type = "PbmServiceInstance";
                pbmSvcInstRef.Value = "ServiceInstance";
            }
                
            
            return pbmSvcInstRef;
        }

        /// <summary>
        /// Fills a WCF ClientCredentials with user name, password and certificate;
        /// SupportInteractive is turned off so no credential prompt can appear.
        /// </summary>
        public static void SetCredentials(string username, string password, X509Certificate2 signingCertificate, ClientCredentials clientCredentials)
        {
            if (clientCredentials == null)
            {
                throw new ArgumentNullException("clientCredentials");
            }

            clientCredentials.UserName.UserName = username;
            clientCredentials.UserName.Password = password;
            clientCredentials.ClientCertificate.Certificate = signingCertificate;
            clientCredentials.SupportInteractive = false;
            
        }
        


        public bool ConnectToPBMS(string vcUrl, Cookie cookie)
        {
            bool ret = false;

            try
            {
                // An existing proxy is disposed and cleared, and the throw then lands in the catch
                // below, so this call returns false and only a repeated call connects.
                if (pbmService != null)
                {
                    DisconnectToPBMS();
                    throw new Exception("pbmService have already running, disconnect frist.");
                }

                // get spbm url
                spbmUrl = GetSpbmURL(vcUrl);

                // set cookie
                Cookie myCookie = new Cookie();
                // The cookie name is fixed, while the value, domain and path are copied from the
                // caller's session cookie.
                myCookie.Name = "vcSessionCookie";
                myCookie.Value = cookie.Value;
                myCookie.Domain = cookie.Domain;
                myCookie.Path = cookie.Path;

                pbmService = new PbmService();
                pbmService.Url = spbmUrl;

                // set a longer wsclient timeout, default value is 100 seconds
                RegistryKey rk = Registry.LocalMachine;
                // SPBMTimeout is read as minutes and defaults to 10 when the key or the value is
                // missing.
                rk = rk.OpenSubKey(@"SOFTWARE\EvbeRex\CA PellaRa Backup\ClientAgent\Parameters");
                int waittimeout = 10;
                if (rk != null)
                {
                    waittimeout = Convert.ToInt32(rk.GetValue("SPBMTimeout", 10));
                    rk.Close();
                }

                // Minutes are converted to milliseconds: the default 10 gives 600000, and 30 gives
                // 1800000.
                pbmService.Timeout = waittimeout * 60 * 1000; // set as 10 mins

                if(pbmSvcInstRef == null)
                {
                    GetPbmServiceInstanceReference();
                }

                if(pbmSvcInstRef == null)
                {
                    ret = false;
                    throw new Exception("failed to get PBMServiceInstanceReference.");
                }
                
                if(pbmSvcInstRef != null)
                {
                    // The session is sent two ways, as a cookie in the container and as the custom
                    // vcSessionHeader.
                    CookieContainer cookieJar = new CookieContainer();
                    cookieJar.Add(myCookie);
                    pbmService.CookieContainer = cookieJar;

                    vcSessionCookieCustomHeader sessionHeader = new vcSessionCookieCustomHeader();
                    sessionHeader.cookie = myCookie.Value;
                    pbmService.vcSessionHeader = sessionHeader;
                    

                    pbmServiceContent = pbmService.PbmRetrieveServiceContent(pbmSvcInstRef);

                    if(pbmServiceContent == null)
                    {
                        ret = false;
                        throw new Exception("ConnectToPBMS::failed to connect to PBM server:" + spbmUrl);
                    }
                    else
                    {
                        ret = true;
                    }   

                }
                
        
                return ret;
            }
            catch(Exception e)
            {
                // Resetting these three fields leaves the object unconnected, so the next
                // ConnectToPBMS builds everything again; ret is still false here.
                Log("Get exception during connect to PBM server, exception:" + e.ToString());

                pbmService = null;
                pbmServiceContent = null;
                pbmSvcInstRef = null;

                return ret;
            }
            
        }

        public void DisconnectToPBMS()
        {
            if(pbmService != null)
            {
                // Clearing the instance reference here matches the failure path in ConnectToPBMS;
                // the cached profile lists are cleared too, so the next server's are read afresh.
                pbmService.Dispose();
                pbmService = null;
                pbmServiceContent = null;
                pbmSvcInstRef = null;
                pbmProfileIds = null;
                pbmProfiles = null;
                return;
            }
        }

    

        /// <summary>
        /// Returns the uniqueId of the profile whose name equals key, "" when no profile matches or
        /// none exist, and null when any exception is caught, including a null key or an
        /// unconnected object.
        /// </summary>
        public string GetAssociatedProfile(string key)
        {
            try
            {
                string ret = "";

                // Profiles are fetched once and cached in the public fields; later calls reuse
                // them until a disconnect, until both fields are set back to null, or until
                // GetAssociatedProfiles fills them with REQUIREMENT profiles only.
                if(pbmProfileIds == null || pbmProfiles == null || pbmProfilesCategory != null)
                {
                    ManagedObjectReference pmRef = pbmServiceContent.profileManager;

                    if (pmRef == null)
                    {
                        throw new Exception("GetAssociatedProfile:: failed to get profileManager.");
                    }

                    PbmProfileResourceType profileResourceType = new PbmProfileResourceType();
                    profileResourceType.resourceType = "STORAGE";

                    // A null category asks for storage profiles of every category, while
                    // GetAssociatedProfiles asks only for REQUIREMENT ones. The shared cache keeps
                    // the category it was filled with, so each method refills it for its own set.
                    pbmProfileIds = pbmService.PbmQueryProfile(pmRef, profileResourceType, null);

                    // With no ids returned, pbmProfiles keeps its earlier value, but the check on
                    // pbmProfileIds below stops it from being read.
                    if(pbmProfileIds != null && pbmProfileIds.Length != 0)    
                    {
                        pbmProfiles = pbmService.PbmRetrieveContent(pmRef, pbmProfileIds);
                    }
                    pbmProfilesCategory = null;
                }
            
                if(pbmProfiles != null && pbmProfiles.Length != 0 && pbmProfileIds != null && pbmProfileIds.Length != 0)
                {
                    for (int i = 0; i < pbmProfiles.Length; i++)
                    {
                        // The loop does not stop at the first match, so when two profiles share a
                        // name the id of the later one is returned.
                        if (key.Equals(pbmProfiles[i].name.ToString()))
                        {
                            ret = pbmProfiles[i].profileId.uniqueId;
                        }
                    }
                }
                

                return ret;
            }
            catch(Exception e)
            {
                Log("GetAssociatedProfile::get exception:" + e.ToString());
                return null;
            }
        }


        /// <summary>
        /// Appends the names of REQUIREMENT storage profiles to the caller's list without clearing
        /// it, and returns 0 on success and on failure alike, so the caller can only judge the
        /// result by how much the list grew.
        /// </summary>
        public int GetAssociatedProfiles(System.Collections.ArrayList profilesNames)
        {
            try
            {
                if (pbmProfileIds == null || pbmProfiles == null || pbmProfilesCategory != PbmProfileCategoryEnum.REQUIREMENT.ToString())
                {
                    ManagedObjectReference pmRef = pbmServiceContent.profileManager;

                    if (pmRef == null)
                    {
                        throw new Exception("GetAssociatedProfiles:: failed to get profileManager.");
                    }

                    PbmProfileResourceType profileResourceType = new PbmProfileResourceType();
                    // This category string is also stored in pbmProfilesCategory, and the check
                    // above compares against it to decide whether the cache already holds
                    // REQUIREMENT profiles.
                    string categoryEnum = PbmProfileCategoryEnum.REQUIREMENT.ToString();
                    profileResourceType.resourceType = "STORAGE";


                    pbmProfileIds = pbmService.PbmQueryProfile(pmRef, profileResourceType, categoryEnum);

                    if (pbmProfileIds != null && pbmProfileIds.Length != 0)
                    {
                        pbmProfiles = pbmService.PbmRetrieveContent(pmRef, pbmProfileIds);
                    }
                    pbmProfilesCategory = categoryEnum;
                }

                if (pbmProfiles != null && pbmProfiles.Length != 0 && pbmProfileIds != null && pbmProfileIds.Length != 0)
                { 
                    for (int i = 0; i < pbmProfiles.Length; i++)
                    {
                        profilesNames.Add(pbmProfiles[i].name.ToString());   
                    }
                }
                

                return 0;
            }
            catch(Exception e)
            {
                Log("GetAssociatedProfiles::get exception:" + e.ToString());
                return 0;
            }
        }

       

        // Write a message to the log file
        public static void Log(string logMessage)
        {
            // hardcode logfile
            // fetch mount base from registry
            string baseDirectory = "";
            string logFile = "";
            RegistryKey rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(@"SOFTWARE\EvbeRex\CA PellaRa Backup\ClientAgent\Parameters");
            if (rk != null)
            {
                baseDirectory = Convert.ToString(rk.GetValue("VMBaseMountPath", @"C:\"));
                rk.Close();
            }

            // The base path is joined without adding a separator, so "D:\Mount\" gives
            // "D:\Mount\LOG\CA_VCBpopulateDB.log" and the default gives
            // "C:\LOG\CA_VCBpopulateDB.log".
            logFile = baseDirectory + @"LOG\CA_VCBpopulateDB.log";
            
            try
            {
                using (StreamWriter w = File.AppendText(logFile))
                {
                    // Each entry is the local time, then the long date, then the message; if the
                    // LOG folder is missing, AppendText throws and the catch below discards the
                    // message.
                    w.WriteLine("{0} {1} :{2}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString(), logMessage);
                }
            }
            catch (Exception)
            {
            }

        }

    }

   
}
