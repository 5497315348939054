// Stand-in for Microsoft.BusinessData.dll (namespace Microsoft.BusinessData.Infrastructure.SecureStore): target
// applications, credential collections and the errors of the Secure Store; the store itself is the Secure Store service
// application of stubs/Microsoft.Office.SecureStoreService.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;

namespace Microsoft.BusinessData.Infrastructure.SecureStore
{
    public enum TargetApplicationType { Individual, Group }

    public enum SecureStoreCredentialType { UserName, Password, Pin, Key, Generic, WindowsUserName, WindowsPassword }

    /// <summary>A target application of the store: its id names it, its type says whether its credentials are each
    /// user's own or shared by a group.</summary>
    public class TargetApplication
    {
        public TargetApplication(string applicationId, TargetApplicationType type)
        {
            ApplicationId = applicationId;
            Type = type;
        }

        public string ApplicationId { get; private set; }

        public TargetApplicationType Type { get; private set; }
    }

    public interface ISecureStoreCredential : IDisposable
    {
        SecureStoreCredentialType CredentialType { get; }

        SecureString Credential { get; }
    }

    /// <summary>The credentials of one target application; disposing the collection clears their secure strings.</summary>
    public class SecureStoreCredentialCollection : ReadOnlyCollection<ISecureStoreCredential>, IDisposable
    {
        public SecureStoreCredentialCollection(IList<ISecureStoreCredential> credentials) : base(credentials)
        {
        }

        public void Dispose()
        {
            foreach (ISecureStoreCredential credential in this.ToList())
                credential.Dispose();
        }
    }

    public class SecureStoreException : Exception
    {
        public SecureStoreException(string message) : base(message)
        {
        }
    }

    public class SecureStoreTargetApplicationNotFoundException : SecureStoreException
    {
        public SecureStoreTargetApplicationNotFoundException(string message) : base(message)
        {
        }
    }

    public class SecureStoreCredentialsNotFoundException : SecureStoreException
    {
        public SecureStoreCredentialsNotFoundException(string message) : base(message)
        {
        }
    }
}
