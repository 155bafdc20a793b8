/*
 * Wraps a single HttpClient behind IHttpClient. Every request carries an Accept-Language header
 * set to the current UI culture's two-letter code. Dispose releases the client.
 */
using BluetoothUtility.Core.Interfaces;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace BluetoothUtility.Core.Source
{
	public class HttpClientWrapper : IHttpClient, IDisposable
	{
		private readonly HttpClient _httpClient;

		public HttpClientWrapper()
		{
			_httpClient = new HttpClient();
			// The header is fixed here, so a later UI culture change does not reach requests; an
			// English culture sends "en".
			_httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
		}

#region IHttpClient implementation

		async Task<HttpResponseMessage> IHttpClient.GetAsync(string requestUri)
		{
			return await _httpClient.GetAsync(requestUri);
		}

		public void Dispose()
		{
			_httpClient.Dispose();
		}

#endregion
	}
}
