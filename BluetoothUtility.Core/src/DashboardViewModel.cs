/*
 * Builds a dashboard page from a side bar and a tabbed view model taken from the locator, and
 * passes view updates and cleanup on to both. During construction it asks the device for a speaker
 * information package. If one is found, it fills the shared URL button service's support and
 * register buttons with captions and with URLs built from the package's "series" metadata.
 * UpdateView and Cleanup assume both children were set, and Cleanup also needs each child to
 * derive from ViewModelBase.
 */
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.ResourceLibrary.Resources;
using DdsBase.Portable;
using DeviceLibrary.Core;
using GalaSoft.MvvmLight;
using Logger.Core;
using SpeakerInformationManager.Core.Interfaces;
using System;
using System.Collections.Generic;
using BluetoothUtility.Core.Source;

namespace BluetoothUtility.Core
{
	public class DashboardViewModel : ViewModelBase, IPageView, IPresentation
	{
		#region Fields
		
		private static readonly ILog Log = LogManager.GetLogger<DashboardViewModel>();
		private IPageView _sideBarControl;
		private IPageView _tabControl;
		
		#endregion Fields
		
		#region Constructors
		
		public DashboardViewModel(ILocator locator, IUrlButtonService urlButtonService, IDevice device, ISpeakerInfoService simService, IDdsProvider ddsProvider)
		{
			Log.Debug("Instantiating");
			
			SideBarControl = locator.GetViewModel<SideBarViewModel>();
			TabControl = locator.GetViewModel<TabbedViewModel>();

			// Setup support and register button urls
			var speakerInformationPackage = device.GetPackage(simService);
			// Without a package the button service is left as it is, so both buttons keep their
			// earlier content and URL.
			if (speakerInformationPackage != null)
			{
				var ddsbase = ddsProvider.GetDdsBase();
				var model = speakerInformationPackage.MetadataForKey("series");
				// The series value is substituted into the URL templates, so it is URI-escaped
				// first. A null series becomes an empty string because EscapeUriString rejects
				// null.
				var replacements = new Dictionary<string, string> { { "model", Uri.EscapeUriString(model ?? string.Empty) } };
				urlButtonService.SupportButtonModel.ButtonContent = MainResource.DEV_001_01;
				urlButtonService.RegisterButtonModel.ButtonContent = MainResource.DEV_001_10;
				urlButtonService.SupportButtonModel.ExecuteUrl = ddsbase.GetSupportUrl("support", replacements);
				urlButtonService.RegisterButtonModel.ExecuteUrl = ddsbase.GetSupportUrl("register", replacements);
				// Only the register button is made visible here; the support button's visibility
				// is not touched.
				urlButtonService.RegisterButtonModel.Visible = true;
			}
		}

		#endregion Constructors

		#region Properties

		public IPageView SideBarControl
		{
			get
			{
				return _sideBarControl;
			}
			
			set
			{
				_sideBarControl = value;
				RaisePropertyChanged("SideBarControl");
			}
		}
		
		public IPageView TabControl
		{
			get
			{
				return _tabControl;
			}
			
			set
			{
				_tabControl = value;
				RaisePropertyChanged("TabControl");
			}
		}
		
		#endregion Properties

		#region Methods

		void IPresentation.UpdateView()
		{
			SideBarControl.UpdateView();
			TabControl.UpdateView();
		}
		
		/// <summary>
		/// The children are cleaned up before base.Cleanup. Each cast throws InvalidCastException
		/// if a child does not derive from ViewModelBase.
		/// </summary>
		public override void Cleanup()
		{
			Log.Debug("Cleanup called");
			((ViewModelBase)SideBarControl).Cleanup();
			((ViewModelBase)TabControl).Cleanup();
			base.Cleanup();
		}

		#endregion Methods
	}
}
