using System;
using System.Collections.Generic;
using System.ServiceModel;

using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core.Interfaces
{
    /// <summary>
    /// An instance of the Speaker information manager.  The SIM is a class that provides 
    /// each of the responsabilites required to interact with the speakers.
    /// The manager is the main class that gets the packages and profiling for the
    /// speakers.  Packages are the forward facing interface that are speaker types
    /// that provide the manager with the speakers that are available.  Each package
    /// will provide the mac address ranges for the speaker, the firmwares that are available 
    /// and any meta data that is associated with that speaker type.
    /// </summary>
    [ServiceContractAttribute()]
    public interface ISpeakerInfoManager : IDisposable
    {
        /// <summary>
        /// List of all of the packages available from the SIM instance.
        /// </summary>
        List<ISpeakerInfoPackage> Packages { get; set; }

        /// <summary>
        /// The dictionary of speakers that are currently available, keyed to the time they were profiled.
        /// </summary>
        Dictionary<string, DateTime> ProfiledSpeakers { get; set; }

        /// <summary>
        /// Setup the instance of the Speaker info manager and the packages.  This will
        /// create the packages based from the installed type when building.
        /// </summary>
        void InstanceInit(Action<ISpeakerInfoManager> pFunction = null);

        /// <summary>
        /// Overloaded method to set the Init method to be profiling.
        /// </summary>
        void InstanceInit(bool profile, Action<ISpeakerInfoManager> pFunction = null);

        /// <summary>
        /// Overloaded method to instance init with a caching path.
        /// </summary>
        void InstanceInit(bool profile, string cacheBase, Action<ISpeakerInfoManager> function = null);
        /// <summary>
        /// Overloaded method to set the caching path and firmware url params.
        /// </summary>
        void InstanceInit(bool profile, string cacheBase, string firmwareUrlParams, Action<ISpeakerInfoManager> function = null);

        /// <summary>
        /// Overloaded method to be able to set up everyting.
        /// </summary>
        void InstanceInit(bool profile, IWebRequestMessageFactory factory, List<ISpeakerInfoPackage> packages, Action<ISpeakerInfoManager> function = null);

        /// <summary>
        /// Reset the SIM back to the beginning state.
        /// </summary>
        void Reset();

        /// <summary>
        /// Get the speakerinfo package for a given mac address and firmware version.
        /// </summary>
        ISpeakerInfoPackage PackageForMAC(string mac, string firmware);

        /// <summary>
        /// Get the package for a product code and color combination.
        /// </summary>
        ISpeakerInfoPackage PackageForProductColor(string pProductCode, string pColor = "");

        /// <summary>
        /// Get the package with a vid and pid combination
        /// </summary>
        ISpeakerInfoPackage PackageForVidPid(string vid, string pid);

        /// <summary>
        /// Checks all of the packages for a given mac address to see if that
        /// mac address is within the ranges of that package.
        /// </summary>
        bool IsInformationAvailable(string mac);

        /// <summary>
        /// Returns the packages the manager considers available. It is declared without
        /// documentation, so the selection rule rests with the implementation.
        /// </summary>
        List<ISpeakerInfoPackage> AvailablePackages();

        /// <summary>
        /// Caches all of the images for a given product code.
        /// </summary>
        void CacheImages(string pProductCode, string pPath);

        /// <summary>
        /// Caches each of the firmware xml's of a given path.
        /// </summary>
        void CacheFirmwareXml(string pPath);

        /// <summary>
        /// Queries the firmware Xml for new firmware.
        /// </summary>
        void CheckNewFirmwareXml();

        /// <summary>
        /// Profile speaker with mac address and firmware version.
        /// </summary>
        void ProfileSpeaker(string pMAC, string pFirmwareVersion);
    }
}
