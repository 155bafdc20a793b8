using SpeakerInformationManager.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace SpeakerInformationManager.Core.Interfaces
{
    /// <summary>
    /// The Speaker info package is the main interface for all packages that want
    /// to implement the ISIM package protocol.  There should be references to the ImagesFolder
    /// and DownloadFolder that provide a string containing the paths the package uses.
    /// </summary>
    [ServiceContractAttribute()]
    public interface ISpeakerInfoPackage
    {
        /// <summary>
        /// Folder reference of a path that all firmware download steps and
        /// profiling of the host firmware will use.
        /// </summary>
        string FwFolder { get; set; }

        /// <summary>
        /// Folder reference of a path that all images will be stored
        /// by this package implementation.
        /// </summary>
        string ImagesFolder { get; set; }

        /// <summary>
        /// Folder reference of a path that the downloader package will
        /// use when downloading files.
        /// </summary>
        string DownloadFolder { get; set; }

        /// <summary>
        /// An array of all of the ranges that are specified in a package listing.
        /// </summary>
        List<ISpeakerMACRangesModel> SpeakerMacRanges { get; set; }

        /// <summary>
        /// Meta data object that is returned from a package, keyed by the element name.
        /// </summary>
        Dictionary<string, object> Metadata { get; set; }

        /// <summary>
        /// Holder variable for determining if the package is available.
        /// </summary>
        bool IsAvailable { get; set; }

        /// <summary>
        /// The static value that gets returned that would be a string that can be
        /// used to create the package factory created package.
        /// </summary>
        string SpeakerType { get; }

        /// <summary>
        /// Function to clear the firmware details.
        /// </summary>
        void DeleteFirmwareCache();


        /// <summary>
        /// Get metadata for a given key.
        /// </summary>
        string MetadataForKey(string key);
        /// <summary>
        /// Retrieves the saved package metadata value for a key for a given firmware version.
        /// </summary>
        string FirmwareMetadataForKey(string key, string firmwareVersion);

        /// <summary>
        /// Get the name of the ssid that should be used when searching for the Speaker
        /// via Wifi configruation.
        /// </summary>
        string GetSpeakerSSIDName();

        /// <summary>
        /// Scans the cache folder to remove all files contained within.
        /// </summary>
        void EmptyCache();

        /// <summary>
        /// Convience method to see if the newest firmware is more
        /// recent than a given firmware version.
        /// </summary>
        bool IsNewerFirmwareAvailable(string firmwareVersion);

        /// <summary>
        /// Fetch the latest firmware version released in the firmware xml.
        /// </summary>
        string GetLatestFirmwareVersion(string firmwareVersion);

        /// <summary>
        /// Convenience method to see if the current loaded package will support the firmware
        /// that is on the speaker.
        /// </summary>
        bool ApplicationHighEnoughForFirmware(string firmwareVersion);

        /// <summary>
        /// Fetch the firmwre from a given url and check it against the given checksum.
        /// </summary>
        void FetchFirmware(string url, string checksum);

        /// <summary>
        /// Removes any residual files that are left in the firmware download folder.
        /// </summary>
        void DumpFirmwareFolder();
        /// <summary>
        /// Return the number of firmware hops needed to get to the desired
        /// firmware version.
        /// </summary>
        /// <returns>System.Int</returns>
        /// <param name="pFirmware">P firmware.</param>
        int NumberOfFirmwareUpdates(string pFirmware);

        /// <summary>
        /// Gets the speaker image.
        /// </summary>
        /// <returns>The path to the speaker image on disk</returns>
        /// <param name="pImageType">the product color</param>
        string GetSpeakerImage(string pImageType);

        /// <summary>
        /// Download the best firmware for the given firmware version.
        /// </summary>
        void DownloadBestFirmware(string firmwareVersion);

        /// <summary>
        /// Sets the cancel download for a package.
        /// </summary>
        /// <param name="state">If set to <c>true</c> state.</param>
        void SetCancelDownload(bool state);

        /// <summary>
        /// Gets the best firmware for the given host firmware version.
        /// </summary>
        /// <returns>The firmware.</returns>
        /// <param name="hostFirmware">Host firmware.</param>
        Dictionary<string, string> BestMatchFirmware(string hostFirmware);

        /// <summary>
        /// This event is fired when there is a download in progress for a firmware binary.
        /// </summary>
        event EventHandler<SpeakerInfoDownloadProgressEventArgs> SpeakerInfoDownloadProgress;

        /// <summary>
        /// This event is fired when the download has failed.
        /// </summary>
        event EventHandler<SpeakerInfoDownloadErrorEventArgs> SpeakerInfoDownloadError;

        /// <summary>
        /// This event is fired when the download is complete.
        /// </summary>
        event EventHandler<SpeakerInfoDownloadCompleteEventArgs> SpeakerInfoDownloadComplete;

        /// <summary>
        /// This event is fired when the SpeakerInfoPackage is set to Available after profilling.
        /// </summary>
        event EventHandler<SpeakerInfoPackageAvailableEventArgs> SpeakerInfoPackageAvailable;
    }
}
