// Stand-in for Microsoft.Office.SecureStoreService.dll (namespace Microsoft.Office.SecureStoreService.Server): the
// Secure Store service of the in-memory farm. SecureStoreService.Service.CreateApplication (which the farm calls when it
// starts) provisions a service application, an online instance and the proxy that sites reach it through; the provider
// reads and, as central administration does, writes its target applications and their credentials.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.BusinessData.Infrastructure.SecureStore;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.SecureStoreService.Server
{
    public class SecureStoreService : SPService
    {
        private SecureStoreService(SPFarm farm) : base("SecureStoreService", farm)
        {
        }

        /// <summary>The farm's Secure Store service, installed in the farm on first use.</summary>
        public static SecureStoreService Service
        {
            get
            {
                lock (typeof(SecureStoreService))
                {
                    var service = SPFarm.Local.Services.GetValue<SecureStoreService>();
                    if (service == null)
                    {
                        service = new SecureStoreService(SPFarm.Local);
                        service.Update();
                    }
                    return service;
                }
            }
        }

        /// <summary>Creates a Secure Store service application, starts its instance on this server and connects the
        /// farm's sites to it through its proxy.</summary>
        public SecureStoreServiceApplication CreateApplication(string name)
        {
            var application = new SecureStoreServiceApplication(name, this);
            application.Update();
            new SecureStoreServiceInstance(this).Update();
            new SecureStoreServiceApplicationProxy(name, application).Update();
            return application;
        }
    }

    /// <summary>Holds the target applications and their credentials.</summary>
    [Guid("3b4573cc-a89d-458c-8ac1-3447531285cc")]
    public class SecureStoreServiceApplication : SPServiceApplication
    {
        internal readonly Dictionary<string, TargetApplication> Applications = new Dictionary<string, TargetApplication>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, SecureStoreCredential[]> Credentials = new Dictionary<string, SecureStoreCredential[]>(StringComparer.OrdinalIgnoreCase);

        internal SecureStoreServiceApplication(string name, SecureStoreService service) : base(name, service)
        {
        }
    }

    public class SecureStoreServiceInstance : SPServiceInstance
    {
        internal SecureStoreServiceInstance(SecureStoreService service) : base("SecureStoreServiceInstance", new SPServer { Name = Environment.MachineName }, service)
        {
        }
    }

    public class SecureStoreServiceApplicationProxy : SPServiceApplicationProxy
    {
        internal SecureStoreServiceApplicationProxy(string name, SecureStoreServiceApplication application) : base(name)
        {
            Application = application;
        }

        internal SecureStoreServiceApplication Application { get; private set; }
    }

    public class SecureStoreCredential : ISecureStoreCredential
    {
        public SecureStoreCredential(SecureString credential, SecureStoreCredentialType credentialType)
        {
            Credential = credential;
            CredentialType = credentialType;
        }

        public SecureStoreCredentialType CredentialType { get; private set; }

        public SecureString Credential { get; private set; }

        public void Dispose()
        {
            if (Credential != null)
                Credential.Dispose();
        }
    }

    public class SecureStoreServiceTargetApplicationNotFoundException : SecureStoreTargetApplicationNotFoundException
    {
        public SecureStoreServiceTargetApplicationNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>Reaches the Secure Store service application of its Context. The stand-in runs all code as the one
    /// identity of the process, so a target application's credentials are the same for individual and group types.</summary>
    public class SecureStoreProvider
    {
        public SPServiceContext Context { get; set; }

        /// <summary>The application behind the context's proxy; a SecureStoreException when none is connected or
        /// none of its service's instances is online.</summary>
        private SecureStoreServiceApplication Store
        {
            get
            {
                var proxy = Context.GetDefaultProxy(typeof(SecureStoreServiceApplicationProxy)) as SecureStoreServiceApplicationProxy;
                if (proxy == null)
                    throw new SecureStoreException("No Secure Store Service application proxy is connected to this site.");
                if (!proxy.Application.ServiceInstances.Any(i => i.Status == SPObjectStatus.Online))
                    throw new SecureStoreException("The Secure Store Service is not running.");
                return proxy.Application;
            }
        }

        public TargetApplication GetTargetApplication(string applicationId)
        {
            TargetApplication application;
            if (!Store.Applications.TryGetValue(applicationId ?? "", out application))
                throw new SecureStoreServiceTargetApplicationNotFoundException(string.Format("Target application '{0}' is not found.", applicationId));
            return application;
        }

        public IList<TargetApplication> GetTargetApplications()
        {
            return Store.Applications.Values.ToList();
        }

        /// <summary>Copies of the credentials set for the target application.</summary>
        public SecureStoreCredentialCollection GetCredentials(string applicationId)
        {
            GetTargetApplication(applicationId);
            SecureStoreCredential[] credentials;
            if (!Store.Credentials.TryGetValue(applicationId, out credentials))
                throw new SecureStoreCredentialsNotFoundException(string.Format("Credentials for target application '{0}' are not set.", applicationId));
            return new SecureStoreCredentialCollection(credentials.Select(c => (ISecureStoreCredential)new SecureStoreCredential(c.Credential.Copy(), c.CredentialType)).ToList());
        }

        /// <summary>Creates, or replaces, a target application.</summary>
        public void CreateApplication(TargetApplication application)
        {
            Store.Applications[application.ApplicationId] = application;
        }

        /// <summary>Sets the credentials of a target application; the store keeps read-only copies.</summary>
        public void SetGroupCredentials(string applicationId, SecureStoreCredentialCollection credentials)
        {
            GetTargetApplication(applicationId);
            Store.Credentials[applicationId] = credentials.Select(c =>
            {
                var copy = c.Credential.Copy();
                copy.MakeReadOnly();
                return new SecureStoreCredential(copy, c.CredentialType);
            }).ToArray();
        }
    }
}
