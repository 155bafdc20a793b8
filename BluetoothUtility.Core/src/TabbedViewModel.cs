/*
 * Hosts the tabbed device page. It takes its tabs from ITabService, chooses the opening tab, and
 * switches tabs when a TabModel is sent through Messenger, which TabModel's ExecuteCommand does.
 * On CheckFirmwareAvailable messages it refreshes the firmware tab's update badge. UpdateView and
 * Cleanup are forwarded to every tab's view.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Models;
using BluetoothUtility.Core.Source;
using BluetoothUtility.ResourceLibrary;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Logger.Core;

namespace BluetoothUtility.Core
{
	public class TabbedViewModel : ViewModelBase, IPageView, IPresentation
	{
		private static readonly ILog Log = LogManager.GetLogger<TabbedViewModel>();

		private readonly IDevice _device;
		private readonly ISpeakerInfoService _simService;

		private ITabView _currentTabControl;

		private IEnumerable<TabModel> _tabs;

		public TabbedViewModel(ITabService tabService, IDevice device, ISpeakerInfoService simService)
		{
			Log.Debug("Instantiating");
			_device = device;
			_simService = simService;

			// No token is used, so any TabModel sent on the default messenger, such as from a tab
			// button, arrives in SwitchTab.
			Messenger.Default.Register<TabModel>(this, SwitchTab);
			Messenger.Default.Register<object>(this, MessengerTokens.CheckFirmwareAvailable, CheckFirmwareEllipse);

			Tabs = tabService.TabCollection;

			// A Cypress part in bootloader opens the last tab. Otherwise the first tab opens when
			// an info interface exists, else the last; a device without info interface starts on
			// the last tab.
			if (tabService.TabCollection != null && tabService.TabCollection.Any())
			{
				TabModel model;

				var cypressInterface = _device.BestInterfaceForProtocol<ICypressDeviceInterface>();
				if (cypressInterface != null &&
				    (cypressInterface.IsCapsenseInBootloader() || cypressInterface.IsCypressInBootloader()))
				{
					model = tabService.TabCollection.Last();
				}
				else
				{
					model = _device.BestInterfaceForProtocol<IInfoDeviceInterface>() != null
						? tabService.TabCollection.First()
						: tabService.TabCollection.Last();
				}

				CurrentTabControl = model.ViewToLoad;
			}

			// Runs once now so the badge is correct before any message arrives; it depends on Tabs
			// being assigned above.
			CheckFirmwareEllipse(null);
		}


		public IEnumerable<TabModel> Tabs
		{
			get { return _tabs; }
			set
			{
				_tabs = value;
				RaisePropertyChanged();
			}
		}

		public ITabView CurrentTabControl
		{
			get { return _currentTabControl; }
			set
			{
				_currentTabControl = value;
				RaisePropertyChanged();
			}
		}

		private void SwitchTab(TabModel model)
		{
			Log.Info("Attempting to switch tab");
			// Switching needs the current view's consent and a different target, so clicking the
			// active tab sends no animation cue.
			if (CurrentTabControl.SwitchTabAllowed() && CurrentTabControl != model.ViewToLoad)
			{
				Log.Info("Tab switch allowed");
				CurrentTabControl = model.ViewToLoad;
				Messenger.Default.Send(model.AnimationName, AnimationCues.TabSwitched);
			}
		}

		/// <summary>
		/// The parameter is unused; it exists to match the messenger's Action&lt;object&gt;
		/// signature.
		/// </summary>
		private void CheckFirmwareEllipse(object nullObject)
		{
			foreach (var tabModel in Tabs)
			{
				// Exact type comparison, so a subclass of FirmwareViewModel gets no badge.
				if (tabModel.ViewToLoad.GetType() == typeof (FirmwareViewModel))
				{
					var infoInterface = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();
					if (infoInterface != null)
					{
						var package = _device.GetPackage(_simService);

						if (package != null)
						{
							// Without an info interface or a package, the tab's badge is left as
							// it was.
							tabModel.ShowEllipse = package.IsNewerFirmwareAvailable(infoInterface.FirmwareVersion);
							tabModel.EllipseNumber = package.NumberOfFirmwareUpdates(infoInterface.FirmwareVersion);
						}
					}
				}
			}
		}

		void IPresentation.UpdateView()
		{
			foreach (var tabModel in Tabs)
			{
				tabModel.ViewToLoad.UpdateView();
			}
		}

		public override void Cleanup()
		{
			Log.Debug("Cleanup called");
			Messenger.Default.Unregister<TabModel>(this, SwitchTab);
			Messenger.Default.Unregister<object>(this, MessengerTokens.CheckFirmwareAvailable, CheckFirmwareEllipse);
			foreach (var viewModel in Tabs)
			{
				((ViewModelBase) viewModel.ViewToLoad).Cleanup();
			}
			base.Cleanup();
		}
	}
}
