/*
 * Declares the support-URL and request-building operations DdsBase implements; the key header
 * defaults to empty.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace DdsBase.Portable
{
  public interface IDdsBase
  {
    string GetSupportUrl(string supportUrlType);
    string GetSupportUrl(string supportUrlType, IDictionary<string, string> data);
    HttpWebRequest CreateRequest(Uri url, string overrideKey, string ddsKey = "");
  }
}
