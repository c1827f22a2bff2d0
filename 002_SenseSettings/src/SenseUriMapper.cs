/*
 * Sends app-start and protocol launch URIs to a main page chosen by the Sense RPC API version, and
 * passes every other URI through unchanged.
 */
using System;
using System.Web;
using System.Windows.Navigation;

namespace SenseSettings
{
    public class SenseUriMapper : UriMapperBase
    {
        public override Uri MapUri(Uri uri)
        {
            // Decoding first lets the appStart=true check match even when the query is
            // percent-encoded.
            string tempUri = HttpUtility.UrlDecode(uri.ToString());

            if (tempUri.Contains("appStart=true") || tempUri.StartsWith("/Protocol?"))
            {
                try
                {
                    SenseInternalPRT.APIVersion apiVersion;
                    uint result = App.SenseApi.SenseInterface.GetAPIVersion(out apiVersion);

                    // A failed version call also selects MainPageV2. With a zero result,
                    // RPCVersion 1029 maps to MainPage, and 1030 or above maps to MainPageV2.
                    if (result != 0 || apiVersion.RPCVersion >= 1030u)
                    {
                        return new Uri("/MainPageV2.xaml", UriKind.Relative);
                    }
                    else
                    {
                        return new Uri("/MainPage.xaml", UriKind.Relative);
                    }
                }
                catch (Exception)
                {
                    // Any exception, such as a null App.SenseApi or SenseInterface, falls back to
                    // MainPageV2.
                    return new Uri("/MainPageV2.xaml", UriKind.Relative);
                }
            }
            else
            {
                return uri;
            }
        }
    }
}
