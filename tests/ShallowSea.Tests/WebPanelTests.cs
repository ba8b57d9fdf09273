/*
 * Drives the WebView2 panel page inside a shown ControlPanelForm. The constructor finds the
 * WebPanelSurface among the form's controls, records its SettingRequested and ActionRequested
 * events as strings, and waits up to 40 seconds for Ready. Script reaches the private webView
 * field by reflection and runs JavaScript in the page. Every wait goes through Pump, which keeps
 * the WinForms message loop running, since the page's messages and script results arrive through
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ShallowSeaControl.Tests
{
    // The web panel page in the control panel window, as the program joins them:
    // ControlPanelForm hosts WebPanelSurface, which shows panel/index.html.
    public sealed class WebPanelTests : IDisposable
    {
        private readonly ControlPanelForm form;
        private readonly WebPanelSurface surface;
        /// <summary>
        /// Entries take the form "Field=Value:Phase", for example "FishCount=7:commit".
        /// </summary>
        private readonly List<string> settings = new List<string>();
        private readonly List<string> actions = new List<string>();

        public WebPanelTests()
        {
            Scratch.Reset();
            form = new ControlPanelForm(DesktopSettings.CreateDefault(), new LivelyBridge());
            // Only direct children are searched; if none is a WebPanelSurface, surface stays null
            // and the next line throws.
            foreach (Control control in form.Controls) if (control is WebPanelSurface) surface = (WebPanelSurface)control;
            surface.SettingRequested += (sender, e) => settings.Add(e.Field + "=" + e.Value + ":" + e.Phase);
            surface.ActionRequested += (sender, e) => actions.Add(e.Action);
            bool ready = false;
            surface.Ready += delegate { ready = true; };
            form.Show();
            // Pump does not fail on timeout; the Assert after it reports the surface's
            // ErrorMessage instead.
            Pump(() => ready, 40);
            Assert.True(ready, surface.ErrorMessage ?? "the panel page did not send ready");
        }

        public void Dispose()
        {
            form.Dispose();
        }

        [Fact]
        public void CommittedSettingFromThePageIsSavedAndAnsweredWithStateAndToast()
        {
            Script("var s=document.querySelector('[data-field=FishCount]');s.value=7;s.dispatchEvent(new Event('change'));");
            // Waits until a setting event has arrived and the toast text contains "保存".
            Pump(() => settings.Count > 0 && Script("document.getElementById('toast').textContent").Contains("保存"), 10);
            Assert.Equal(new[] { "FishCount=7:commit" }, settings);
            Assert.Equal(7, DesktopSettings.Load().FishCount);
            // ExecuteScriptAsync returns its result as JSON, so strings come back with quotes.
            Assert.Equal("\"7\"", Script("document.querySelector('[data-field=FishCount] + output').textContent"));
        }

        [Fact]
        public void MessagesOutsideTheContractAreIgnored()
        {
            // Each message but the last two breaks the contract in one way: wrong source, version
            // 2 or the string '1', bad values, an unknown field or phase, an unknown action or
            // edge, net level 6, or a message posted while the page URL carries a query. The test
            // expects all of them to be dropped.
            Script(string.Join("", new[] {
                "var w=window.chrome.webview;",
                "function p(m){w.postMessage(m);}",
                "function s(f,v,ph){return {source:'shallow-sea-panel',version:1,type:'setting',field:f,value:v,phase:ph||'commit'};}",
                "var x=s('FishCount',8);x.source='other';p(x);",
                "x=s('FishCount',8);x.version=2;p(x);x.version='1';p(x);",
                "p(s('FishCount',21));p(s('FishCount',7.5));p(s('Species0Speed',2.5));p(s('WaveMode',-2));p(s('WallpaperTheme',4));",
                "p(s('Bogus',1));p(s('FishCount',8,'later'));p(s('Species1Enabled',1));p(s('WeatherCityQuery','   '));",
                "p({source:'shallow-sea-panel',version:1,type:'action',action:'explode'});",
                "p({source:'shallow-sea-panel',version:1,type:'action',action:'resizeStart',edge:'middle'});",
                "p({source:'shallow-sea-panel',version:1,type:'action',action:'castNet',monitorIndex:1,deviceName:'Display 0',netLevel:6});",
                "history.pushState(null,'','index.html?elsewhere');p(s('FishCount',8));history.pushState(null,'','index.html');",
                "p(s('FishSpeed',1.26,'preview'));p({source:'shallow-sea-panel',version:1,type:'action',action:'minimize'});" }));
            Pump(() => settings.Count > 0 && actions.Count > 0, 10);
            // After the first valid events arrive, the extra wait and pump give any dropped
            // message time to show up late.
            Thread.Sleep(500);
            Application.DoEvents();
            // The preview value 1.26 arrives as 1.3.
            Assert.Equal(new[] { "FishSpeed=1.3:preview" }, settings);
            Assert.Equal(new[] { "minimize" }, actions);
        }

        [Fact]
        public void FishingScreenChoiceOutlivesHostRefreshesAndLicenceLineFollowsTheLease()
        {
            LivelyDisplay first = new LivelyDisplay { Index = 1, DeviceName = "Display 0", DisplayName = "显示器 1", IsPrimary = true, IsWallpaperActive = true, WallpaperStateKnown = true, CanTarget = true };
            LivelyDisplay second = new LivelyDisplay { Index = 2, DeviceName = "Display 1", DisplayName = "显示器 2", IsWallpaperActive = true, WallpaperStateKnown = true, CanTarget = true };
            surface.SendDisplays(new[] { first, second }, true);
            Pump(() => Script("document.getElementById('fishingScreen').options.length") == "2", 10);
            // Selects screen "1" and empties the displays list, so the next refresh has to rebuild
            // it visibly.
            Script("document.getElementById('fishingScreen').value='1';document.getElementById('displays').innerHTML=''");
            surface.SendLicenseState(new LicenseClient());
            surface.SendDisplays(new[] { first, second }, true);
            Pump(() => Script("document.getElementById('displays').children.length") == "2", 10);
            Assert.Equal("\"1\"", Script("document.getElementById('fishingScreen').value"));
            Assert.Equal("\"免费主题可用；玄岩珊瑚需登录账号。\"", Script("document.getElementById('licenseText').textContent"));

            // Once the second display is inactive, only one option is left, and the choice falls
            // back to "0".
            second.IsWallpaperActive = false;
            surface.SendDisplays(new[] { first, second }, true);
            Pump(() => Script("document.getElementById('fishingScreen').options.length") == "1", 10);
            Assert.Equal("\"0\"", Script("document.getElementById('fishingScreen').value"));

            // The licence message is handed straight to __dispatch, and the text is checked as
            // soon as Script returns, with no Pump in between.
            Script("window.chrome.webview.__dispatch({source:'shallow-sea-host',version:1,type:'license',allowed:[true,true,true,true,false],allFeatures:false})");
            Assert.Equal("\"已登录，可免费使用玄岩珊瑚。\"", Script("document.getElementById('licenseText').textContent"));
        }

        private string Script(string script)
        {
            // Reads the private field "webView" by name, so renaming it in WebPanelSurface breaks
            // every test here.
            WebView2 view = (WebView2)typeof(WebPanelSurface).GetField("webView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(surface);
            Task<string> result = view.CoreWebView2.ExecuteScriptAsync(script);
            Pump(() => result.IsCompleted, 10);
            return result.Result;
        }

        /// <summary>
        /// Polls every 20 ms and runs Application.DoEvents until the condition holds or the time
        /// runs out; it returns either way.
        /// </summary>
        private static void Pump(Func<bool> done, int seconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
