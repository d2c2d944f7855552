namespace Telemetry.Resource
{
    using System;


    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Telemetry.Resource.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string Application
        {
            get
            {
                return ResourceManager.GetString("Application", resourceCulture);
            }
        }

        public static string CeipDisabled
        {
            get
            {
                return ResourceManager.GetString("CeipDisabled", resourceCulture);
            }
        }

        public static string CeipEnabled
        {
            get
            {
                return ResourceManager.GetString("CeipEnabled", resourceCulture);
            }
        }

        public static string CeipPackageUploadedToCis
        {
            get
            {
                return ResourceManager.GetString("CeipPackageUploadedToCis", resourceCulture);
            }
        }

        public static string CISInvalidCredentialsException
        {
            get
            {
                return ResourceManager.GetString("CISInvalidCredentialsException", resourceCulture);
            }
        }

        public static string CISUnAuthorizedException
        {
            get
            {
                return ResourceManager.GetString("CISUnAuthorizedException", resourceCulture);
            }
        }

        public static string CISUnavailableException
        {
            get
            {
                return ResourceManager.GetString("CISUnavailableException", resourceCulture);
            }
        }

        public static string ObrotroTelemetryService
        {
            get
            {
                return ResourceManager.GetString("ObrotroTelemetryService", resourceCulture);
            }
        }

        public static string DirectoryNotFoundException
        {
            get
            {
                return ResourceManager.GetString("DirectoryNotFoundException", resourceCulture);
            }
        }

        public static string EnableScheduleUploadDetails
        {
            get
            {
                return ResourceManager.GetString("EnableScheduleUploadDetails", resourceCulture);
            }
        }

        public static string GetTokenFromCISException
        {
            get
            {
                return ResourceManager.GetString("GetTokenFromCISException", resourceCulture);
            }
        }

        public static string IOException
        {
            get
            {
                return ResourceManager.GetString("IOException", resourceCulture);
            }
        }

        public static string ManualUploadCaption
        {
            get
            {
                return ResourceManager.GetString("ManualUploadCaption", resourceCulture);
            }
        }

        public static string NetworkShareNotConfiguredException
        {
            get
            {
                return ResourceManager.GetString("NetworkShareNotConfiguredException", resourceCulture);
            }
        }

        public static string PackageRequestedMessage
        {
            get
            {
                return ResourceManager.GetString("PackageRequestedMessage", resourceCulture);
            }
        }

        public static string PackageUploadedToCis
        {
            get
            {
                return ResourceManager.GetString("PackageUploadedToCis", resourceCulture);
            }
        }

        public static string PackageWrittenTo
        {
            get
            {
                return ResourceManager.GetString("PackageWrittenTo", resourceCulture);
            }
        }

        public static string ScheduleUploadCaption
        {
            get
            {
                return ResourceManager.GetString("ScheduleUploadCaption", resourceCulture);
            }
        }

        public static string SecurityException
        {
            get
            {
                return ResourceManager.GetString("SecurityException", resourceCulture);
            }
        }

        public static string TelemetryUploadPurposeAndConfirm
        {
            get
            {
                return ResourceManager.GetString("TelemetryUploadPurposeAndConfirm", resourceCulture);
            }
        }

        public static string TriggerUploadDetails
        {
            get
            {
                return ResourceManager.GetString("TriggerUploadDetails", resourceCulture);
            }
        }

        public static string UnauthorizedAccessException
        {
            get
            {
                return ResourceManager.GetString("UnauthorizedAccessException", resourceCulture);
            }
        }

        public static string UploadServiceFailed
        {
            get
            {
                return ResourceManager.GetString("UploadServiceFailed", resourceCulture);
            }
        }

        public static string UploadToCISException
        {
            get
            {
                return ResourceManager.GetString("UploadToCISException", resourceCulture);
            }
        }

        public static string UploadToNetworkShareException
        {
            get
            {
                return ResourceManager.GetString("UploadToNetworkShareException", resourceCulture);
            }
        }

        public static string WriteToLocalDiskException
        {
            get
            {
                return ResourceManager.GetString("WriteToLocalDiskException", resourceCulture);
            }
        }
    }
}
