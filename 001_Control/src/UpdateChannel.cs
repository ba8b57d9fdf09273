/*
 * Holds constants for update checks: the URL of a JSON manifest and an RSA public key in the XML
 * format that RSA.FromXmlString reads.
 */
namespace ShallowSeaControl
{
    internal static class UpdateChannel
    {
        internal const string ManifestUrl = "https://vendor.example/shallow-sea/updates/latest.json";
        /// <summary>
        /// Only a modulus and exponent are present, so this key can verify signatures but cannot
        /// create them.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>yXnV7nDJhvbo7Vyc6gq49UzY8o+NdHEPnAoaCkOwwU+nQ096C8/eHlxpy6wuETH4zTVccAB06si3DThAhWt4WK21CRz4dGx/imYrnu4U1H2LYxvHHwCgRS8fEk8tGV/hCG1Hdqc3QnlSTS4l/sOEOIHzOhlcobRO2ZwqzI5l4UH1M+6zC7xxI/NueOJvAR8OorrYJDHQSZqwKQdWk4LWjs5LGsmygQgg8475QKQYZFdk4ZY1fD49A4EWDH/FUhoWz1InctRdVLcyJn+z5qKQ+k9xV2/+pjBJT81biq/6QqZ77jz7DPac9Q/Vr5xd0Oica7gCkR9mteGBJv5xRzUquFbTtElGwljy4Y8imw5hvNTssBe08FshrDCb6wk5BgxMviAFF11N/8zrBg5NfdF2v89JAdRIavaTDLJZSX0WDwfBHu4/G8cLhcjRbqusQw/nGHeHe/VODoVxfrYSn//aGLipW4vhegY0kJ92xCS3Dw9q78ulgoln0pSexYXhZUDZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
