using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ShallowSeaControl
{
    internal enum InstanceMessageResult
    {
        NoTarget,
        Posted,
        Failed
    }
}
