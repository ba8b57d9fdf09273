/*
 * Carries a license redemption code as an event payload and holds two constants: an endpoint
 * address and an RSA public key in the XML key-value form that .NET RSA providers can load.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ShallowSeaControl
{
    internal sealed class LicenseRedeemRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Only the constructor sets this, so handlers see the code exactly as it was passed; null
        /// is accepted unchanged.
        /// </summary>
        internal string Code { get; private set; }

        internal LicenseRedeemRequestEventArgs(string code)
        {
            Code = code;
        }
    }

    internal static class LicenseChannel
    {
        internal const string EndpointUrl = "https://vendor.example/api/license/v1/";
        /// <summary>
        /// Modulus and exponent are Base64 text, and the string ends with a newline.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>qs3I5kLnc9qFgpBDlwvqTJzzYZ1Z0hsetMt9HU+aM8VR4qUxEG+JaIQZhua/FTh+CkFKgefGMo7c9hKrxd/e9j4O5z+U7w0pvN/LD6HjG1n2hsDAagUAVJbOEe3yMLuXsecyBO86vJIfhZKPx80qR7lyOInEiV0sIH+hT67b4IXhZLEATjhaHl+qQzjzxABqXNhIUVuPr3ShigUuNTqahkR1IN/k8hxN8cHdx1sZF+6CcDeCY5M+9shCtSXpibdiUYlyPovovEQjHo+0/AwgUx47nxr6s7/r3SHnaTx3Sol8qRyzJCmyEz9xnv8ZaNqRao45UvYzOG07oeuRmwNh44Jz1A12legXsgSUaZOSG6EBI/K1rlXFX794eTFtKazbHHZWQpOoEA29I/v2ByomX2M2QRdocdkyO+Dky4TOnNjDNTkbbXJ8aVgFGc7LGfWDUMb2N3VwugFOh8r2bwqLmQiQgx/oUkf+ipkqryHP7V6pyerpH1gcRTHGVd3xdSiv</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>\n";
    }
}
