/*
 * Presents the device setting views supplied by the settings service as one tab. Each setting view
 * gets a callback that sets CanInteract, so any setting can enable or disable interaction with the
 * whole tab. Leaving the tab is allowed only when every setting view agrees, and updates and
 * cleanup are passed on to each view.
 */
using BluetoothUtility.Core.Interfaces;
using GalaSoft.MvvmLight;
using Logger.Core;
using System.Collections.Generic;
using System.Linq;

namespace BluetoothUtility.Core
{
	public class DeviceSettingsViewModel : ViewModelBase, ITabView, IPresentation
	{
		#region Fields
		
		private static readonly ILog Log = LogManager.GetLogger<DeviceSettingsViewModel>();
		private IEnumerable<IDeviceSettingView> _settingViews;
		private bool _canInteract;
		#endregion Fields
		
		#region Constructors
		
		public DeviceSettingsViewModel(IDeviceSettingsService deviceSettingsService)
		{
			Log.Debug("Instantiating");
			SettingViews = deviceSettingsService.DeviceSettingViews;
			CanInteract = true;
			foreach (var settingView in SettingViews)
			{
				// All views share this one flag, so the latest call from any view wins. A false
				// from one view blocks the tab until some view passes true.
				settingView.DisableTabAction = state => { CanInteract = state; };
			}
		}
		
		#endregion Constructors
		
		#region Properties
		
		public IEnumerable<IDeviceSettingView> SettingViews
		{
			get
			{
				return _settingViews;
			}
			
			set
			{
				_settingViews = value;
				RaisePropertyChanged("SettingViews");
			}
		}
		
		public bool CanInteract
		{
			get { return _canInteract; }
			set
			{
				// Skipping equal values keeps repeated reports of the same state from raising
				// PropertyChanged.
				if (_canInteract == value)
				{
					return;
				}
				
				_canInteract = value;
				RaisePropertyChanged("CanInteract");
			}
		}

		#endregion Properties

		#region Methods

		bool ITabView.SwitchTabAllowed()
		{
			// All returns true for an empty collection, so a tab with no setting views can always
			// be left.
			return SettingViews.All(item => item.CanSwitchTab());
		}

		void IPresentation.UpdateView()
		{
			foreach (var item in SettingViews)
			{
				item.UpdateView();
			}
		}
		
		public override void Cleanup()
		{
			Log.Debug("Cleanup called");
			foreach (var item in SettingViews)
			{
				((ViewModelBase)item).Cleanup();
			}
			
			base.Cleanup();
		}

		#endregion Methods
	}
}
