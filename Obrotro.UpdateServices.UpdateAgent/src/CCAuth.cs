/*
 * Builds a service authorization header for a request. RSASigner signs the upper-cased method and
 * the URL with the configured private key. CCAuthHandle.CreateServiceKey puts that signature into
 * a service key, and CreateAuthorizationHeader wraps the key in the header. The handle disposes
 * the signer only when DisposeSigner is set.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Obrotro.CloudServices.Security.CCAuth.Interop;
using Obrotro.CloudServices.Security.CCAuth.Net;
using Obrotro.CloudServices.Security.CCAuth.Security;

namespace Obrotro.CloudServices.Security.CCAuth
{
    public enum SigningAlgorithm
    {
        SHA256
    }

    public class CCAuthException : Exception
    {
        public CCAuthException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class CCAuthOptions
    {
        public SigningAlgorithm SigningAlgorithm { get; set; }
        public string ServiceName { get; set; }
        public string ServiceInstanceId { get; set; }
        public NativeLibrary NativeLibrary { get; set; }
    }

    public class CCAuthHandleOptions
    {
        public CCAuthOptions ConfigurationOptions { get; set; }
        public RSASigner Signer { get; set; }
        public bool DisposeSigner { get; set; }
    }

    /// <summary>
    /// Signs "METHOD URL" with the service's private key. The service key is
    /// "ServiceName=..;InstanceId=..;Signature=&lt;base64 RSA-SHA256&gt;" and the header is
    /// "CWSAuth service=&lt;base64 of the service key&gt;".
    /// </summary>
    public sealed class CCAuthHandle : IDisposable
    {
        private readonly CCAuthHandleOptions m_options;

        public CCAuthHandle(CCAuthHandleOptions options)
        {
            m_options = options;
        }

        public string CreateServiceKey(RequestMessage request, SigningAlgorithm algorithm)
        {
            // The enum names are Get, Post and Put, so ToUpperInvariant gives e.g. "POST"; a Post
            // to "/x" signs the UTF-8 bytes of "POST /x".
            var signature = m_options.Signer.Sign(Encoding.UTF8.GetBytes(request.Method.ToString().ToUpperInvariant() + " " + request.Uri));
            return $"ServiceName={m_options.ConfigurationOptions.ServiceName};InstanceId={m_options.ConfigurationOptions.ServiceInstanceId};Signature={Convert.ToBase64String(signature)}";
        }

        public string CreateAuthorizationHeader(string userToken, string serviceKey)
        {
            // Encoding the UTF-8 key as base64 keeps its ';' and '=' separators out of the header
            // value.
            return "CWSAuth service=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(serviceKey));
        }

        public void Dispose()
        {
            // The signer is disposed only when the options say the handle owns it, so a shared
            // signer stays usable.
            if (m_options.DisposeSigner)
            {
                m_options.Signer?.Dispose();
            }
        }
    }
}

namespace Obrotro.CloudServices.Security.CCAuth.Security
{
    using Obrotro.CloudServices.Security.CCAuth;

    /// <summary>
    /// RSA-SHA256 signer over a private key given as RSA key XML (RSA.ToXmlString(true)).
    /// </summary>
    public sealed class RSASigner : IDisposable
    {
        private readonly RSA m_rsa = RSA.Create();

        public RSASigner(string privateKey)
        {
            try
            {
                // Key XML that cannot be parsed is reported as a CCAuthException carrying the
                // original error.
                m_rsa.FromXmlString(privateKey);
            }
            catch (Exception ex)
            {
                // The RSA object is disposed before throwing, because a failed constructor leaves
                // no instance whose Dispose could free it later.
                m_rsa.Dispose();
                throw new CCAuthException("The private key could not be read.", ex);
            }
        }

        /// <summary>
        /// Uses PKCS#1 v1.5 padding over a SHA-256 hash of the data; the signature is as long as
        /// the key in bytes, e.g. 256 bytes for a 2048-bit key.
        /// </summary>
        public byte[] Sign(byte[] data) => m_rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        public void Dispose() => m_rsa.Dispose();
    }
}

namespace Obrotro.CloudServices.Security.CCAuth.Net
{
    public enum RequestMethod
    {
        Get,
        Post,
        Put
    }

    public sealed class RequestMessage : IDisposable
    {
        public RequestMethod Method { get; set; }
        public string Uri { get; set; }

        public void Dispose()
        {
        }
    }
}

namespace Obrotro.CloudServices.Security.CCAuth.Cryptography
{
}

namespace Obrotro.CloudServices.Security.CCAuth.Interop
{
    /// <summary>
    /// Names the native CCAuth library; default means the managed implementation.
    /// </summary>
    public struct NativeLibrary
    {
        public string Path { get; set; }
    }
}
