/*
 * Builds support-page URLs and preconfigured JSON POST requests whose endpoints configuration
 * entries can redirect. DdsProvider keeps configuration, application name and versions in static
 * fields set by Initialize, and GetDdsBase hands out a DdsBase holding them. CreateRequest picks
 * the target URL, CreateServerUrl rewrites its host and reads credentials from its user info, and
 * the request then gets method, content type and headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace DdsBase.Portable
{
  internal class DdsBase : IDdsBase
  {
    /// <summary>
    /// Dashes are stripped to find a matching request property, so User-Agent is set through
    /// UserAgent; names with no such property go into the Headers collection.
    /// </summary>
    public void SetHeader(HttpWebRequest request, string header, string value)
    {
      PropertyInfo property = request.GetType().GetProperty(header.Replace("-", string.Empty));
      if (property != null)
      {
        property.SetValue(request, value, null);
      }
      else
      {
        request.Headers[header] = value;
      }
    }

    /// <summary>
    /// Configuration key whose value, when present, replaces the host of request URLs not
    /// overridden in CreateRequest.
    /// </summary>
    private const string DdsBaseOverride = "DDSBase";
    private readonly IDictionary<string, string> _configuration;
    private readonly string _applicationName;
    private readonly Version _applicationVersion;
    private readonly Version _osVersion;

    internal DdsBase(IDictionary<string, string> configuration, string applicationName, Version applicationVersion,
      Version osVersion)
    {
      // A null configuration becomes empty so later ContainsKey lookups need no null check.
      _configuration = configuration ?? new Dictionary<string, string>();
      _applicationName = applicationName;
      _applicationVersion = applicationVersion;
      _osVersion = osVersion;
    }

    string IDdsBase.GetSupportUrl(string supportUrlType)
    {
      return string.Format("http://{0}.support-portal.example/{1}", supportUrlType, CultureInfo.CurrentCulture);
    }

    string IDdsBase.GetSupportUrl(string supportUrlType, IDictionary<string, string> data)
    {
      StringBuilder supportUrl = new StringBuilder(((IDdsBase) this).GetSupportUrl(supportUrlType));
      if (data == null || data.Count == 0)
      {
        return supportUrl.ToString();
      }

      supportUrl.Append('?');
      // Pairs with an empty key or value are dropped and each kept pair ends in '&'. For {a=1,
      // b=""} the builder holds base?a=1& and the trims leave base?a=1; if every pair is dropped,
      // the lone '?' is trimmed too.
      foreach (KeyValuePair<string, string> pair in data.Where((pair) => !string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value)))
      {
        supportUrl.AppendFormat("{0}={1}&", pair.Key, pair.Value);
      }
      return supportUrl.ToString().TrimEnd('&').TrimEnd('?');
    }

    HttpWebRequest IDdsBase.CreateRequest(Uri url, string overrideKey, string ddsKey)
    {
      Uri input;
      bool overridden;
      // An entry under overrideKey replaces the given URL entirely and skips the DDSBase host
      // rewrite.
      if (_configuration.ContainsKey(overrideKey))
      {
        overridden = true;
        input = new Uri(_configuration[overrideKey]);
      }
      else
      {
        overridden = false;
        input = url;
      }

      ICredentials credentials;
      HttpWebRequest request = WebRequest.CreateHttp(CreateServerUrl(input, overridden, out credentials));
      if (credentials != null)
      {
        request.Credentials = credentials;
      }
      request.Method = "POST";
      request.ContentType = "application/json; charset=utf-8";
      SetHeader(request, "User-Agent", GetUserAgent());
      request.Headers[HttpRequestHeader.AcceptLanguage] = CultureInfo.CurrentCulture.ToString();
      request.Headers["X-DDS-Key"] = ddsKey;
      return request;
    }

    private Uri CreateServerUrl(Uri input, bool overridden, out ICredentials credentials)
    {
      // An overridden URL is returned unchanged; only its user info is read for credentials.
      if (overridden)
      {
        credentials = GetUserCredentials(input.UserInfo);
        return input;
      }

      string schemeOverride;
      string scheme = input.Scheme;
      string host = GetBaseUrl(input.Host, out schemeOverride);

      if (!string.IsNullOrEmpty(schemeOverride))
      {
        scheme = schemeOverride;
      }

      credentials = GetUserCredentials(input.UserInfo);
      string urlPath = "";
      if (!host.Contains("http://"))
      {
        urlPath = string.Format(CultureInfo.InvariantCulture, "{0}://{1}{2}", scheme, host, input.PathAndQuery);
      }
      else
      {
        urlPath = string.Format(CultureInfo.InvariantCulture, "{0}{1}", host, input.PathAndQuery);
      }

      return new Uri(urlPath);
    }

    private string GetUserAgent()
    {
      return string.Format("{0}/{1}/{2} Windows/{3}", Uri.EscapeUriString(_applicationName), GetApplicationVersion(),
        _applicationVersion.Revision, _osVersion);
    }

    private string GetApplicationVersion()
    {
      StringBuilder version = new StringBuilder();
      version.Append(_applicationVersion.Major);
      version.Append('.');
      version.Append(_applicationVersion.Minor);
      version.Append('.');
      version.Append(_applicationVersion.Build);
      return version.ToString();
    }

    private static ICredentials GetUserCredentials(string userInfo)
    {
      // User info user:pass yields a credential of those two parts; without a colon the result is
      // null and no credentials are set.
      return string.IsNullOrEmpty(userInfo) || !userInfo.Contains(":")
        ? null
        : new NetworkCredential(userInfo.Split(':')[0], userInfo.Split(':')[1]);
    }

    private string GetBaseUrl(string defaultValue, out string scheme)
    {
      if (!_configuration.ContainsKey(DdsBaseOverride))
      {
        scheme = "";
        return defaultValue;
      }

      string baseUrl;
      string baseUrlOverride = _configuration[DdsBaseOverride];
      int schemeIndex = baseUrlOverride.IndexOf("://", StringComparison.Ordinal);

      // Index 4 or 5 means a four- or five-letter scheme such as http or https before ://, which
      // is split off and returned; otherwise the whole value is the host.
      if (schemeIndex == 4 || schemeIndex == 5)
      {
        scheme = baseUrlOverride.Substring(0, schemeIndex);
        baseUrl = baseUrlOverride.Substring(schemeIndex + 3);
      }
      else
      {
        scheme = "";
        baseUrl = baseUrlOverride;
      }

      return baseUrl;
    }
  }

  public sealed class DdsProvider : IDdsProvider
  {
    /// <summary>
    /// Shared by all provider instances; set by Initialize, cleared by Uninitialize.
    /// </summary>
    private static bool _initialized;
    private static IDictionary<string, string> _configuration;
    private static string _applicationName;
    private static Version _applicationVersion;
    private static Version _osVersion;

    public static void Initialize(IDictionary<string, string> configuration, string applicationName,
      Version applicationVersion, Version osVersion)
    {
      _configuration = configuration;
      _applicationName = applicationName;
      _applicationVersion = applicationVersion;
      _osVersion = osVersion;
      _initialized = true;
    }

    public static void Uninitialize()
    {
      _configuration = null;
      _applicationName = null;
      _applicationVersion = null;
      _osVersion = null;
      _initialized = false;
    }

    IDdsBase IDdsProvider.GetDdsBase()
    {
      if (!_initialized)
      {
        throw new NotSupportedException("Initialize must be called before using this library");
      }
      // Each call makes a new DdsBase from the static values current at that moment.
      return new DdsBase(_configuration, _applicationName, _applicationVersion, _osVersion);
    }
  }
}
