/*
 * Bindable model for a button that opens a web page through the browser service. ButtonContent and
 * Visible raise change notifications so the view redraws when they are set. ExecuteUrl has no
 * notification because it is read only when the command runs.
 */
using System.ComponentModel;
using BluetoothUtility.Core.Interfaces;
using GalaSoft.MvvmLight.Command;

namespace BluetoothUtility.Core.Models
{
	public class UrlButtonModel : INotifyPropertyChanged
	{
		private readonly IBrowserService _browserService;

		private string _buttonContent;
		private bool _visible;

		public RelayCommand ExecuteUrlCommand { get; private set; }


		public UrlButtonModel(IBrowserService browserService)
		{
			_browserService = browserService;
			ExecuteUrlCommand = new RelayCommand(NavigateToPage);
		}

		public string ButtonContent
		{
			get { return _buttonContent; }
			set
			{
				_buttonContent = value;
				RaisePropertyChanged("ButtonContent");
			}
		}

		public bool Visible
		{
			get { return _visible; }
			set
			{
				_visible = value;
				RaisePropertyChanged("Visible");
			}
		}

		public string ExecuteUrl { get; set; }

		private void NavigateToPage()
		{
			// The URL is read at execution time, so setting ExecuteUrl after construction still
			// takes effect.
			_browserService.LaunchCommand(ExecuteUrl);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void RaisePropertyChanged(string propertyName)
		{
			// Copying the handler first keeps a listener removed between the null check and the
			// call from causing a null invocation.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}


	}
}
