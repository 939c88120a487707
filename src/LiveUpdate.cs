/*
 * Fetches an XML update description from a URL asynchronously, parses it into download links and
 * version entries, renders the entries as HTML release notes, and can download the installer into
 * the temp folder. LiveUpdateMgr owns one WebClient that serves both the check and the installer
 * download. CheckUpdate has to finish first, because DownloadUpdateFile reads the URLs that the
 * finished check stored in the shared UpdateResponse. When the check completes, the text goes
 * through UpdateResponse.Parse, which builds UpdateVersionItem entries, or the response is reset
 * on failure. The caller's handler then receives that same response object once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Diagnostics;

namespace Syromex.LiveUpdate
{
    public class LiveUpdateMgr
    {
        #region Declaration
        /// <summary>
        /// Signature of the check-finished callback. busy is true when the download reported an
        /// error or the client was busy, and in that case response has been reset rather than
        /// filled.
        /// </summary>
        public delegate void LiveUpdateDoneHandler(object sender, bool busy, UpdateResponse response);

        /// <summary>
        /// One response object is reused for every check. The done callback and the UpdateResponse
        /// property both hand out this instance, so a later check changes what earlier callers see.
        /// </summary>
        internal UpdateResponse updateResponse;

        /// <summary>
        /// A single client runs both the update check and the installer download, so Abort cancels
        /// whichever asynchronous operation is in progress.
        /// </summary>
        private WebClient webClient;
        /// <summary>
        /// The caller's callback for the current check. It is cleared after it has been invoked
        /// once.
        /// </summary>
        private LiveUpdateDoneHandler liveUpdateDone;
        /// <summary>
        /// Full temp-folder path of the installer, assigned by DownloadUpdateFile. It is null until
        /// that method gets past its URL checks.
        /// </summary>
        private string fileName;
        #endregion

        #region Constructor
        /// <summary>
        /// Create Instance
        /// </summary>
        public LiveUpdateMgr()
        {
            this.updateResponse = new UpdateResponse();
            this.webClient = new WebClient();
        }
        #endregion

        #region Public Fields
        /// <summary>
        /// Abort to check the update information
        /// </summary>
        public void Abort()
        {
            if (this.webClient != null)
            {
                // Requests cancellation of the pending asynchronous operation. The client still
                // raises its completed event afterwards.
                this.webClient.CancelAsync();
            }
        }

        /// <summary>
        /// Get the updated response information of update host
        /// </summary>
        public UpdateResponse UpdateResponse
        {
            get { return this.updateResponse; }
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Check the update information
        /// </summary>
        /// <param name="url">The url of update host</param>
        /// <param name="updateDone">Event for Done, Plz set the LiveUpdate.</param>
        public void CheckUpdate(string url, LiveUpdateDoneHandler updateDone)
        {
            // Stores the handler that webClient_DownloadStringCompleted will invoke once when the
            // check ends.
            this.liveUpdateDone = new LiveUpdateDoneHandler(updateDone);
            // Throws UriFormatException for a malformed or relative url before any request is
            // made.
            Uri uri = new Uri(url);
            // Sets the encoding the client uses to turn the downloaded bytes into the string
            // handed to the completed handler.
            webClient.Encoding = System.Text.Encoding.GetEncoding("UTF-8");
            // The handler runs when the download finishes, fails or is cancelled.
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(webClient_DownloadStringCompleted);
            webClient.DownloadStringAsync(uri);
        }

        /// <summary>
        /// Runs when the check download ends. busy becomes true if the download reported an error
        /// or the client is already busy, and then the shared response is reset instead of parsed.
        /// Either way the caller's handler gets the response, with a null sender.
        /// </summary>
        void webClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            bool busy = false;
            if (e.Error != null || webClient.IsBusy) busy = true;
            if (busy)
                this.updateResponse.Reset();
            else
                OnDone(e.Result);

            // Clearing the callback after invoking it means a later completion event skips the
            // caller's handler until CheckUpdate stores a new one.
            if (this.liveUpdateDone != null)
            {
                this.liveUpdateDone(null, busy, this.updateResponse);
                this.liveUpdateDone = null;
            }
        }

        /// <summary>
        /// After get the remote update information, should calling this event for processing.
        /// </summary>
        /// <param name="result">The string of updated result.</param>
        private void OnDone(string result)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops the document from fetching external resources, such as a DTD,
            // while it loads.
            xmlDoc.XmlResolver = null;
            try
            {
                result = Regex.Replace(result, "^[^<]", "");
                using (StringReader sr = new StringReader(result))
                {
                    xmlDoc.Load(sr);
                    // Parses the root element. A load failure is only traced, so the response
                    // keeps whatever values it held before.
                    this.updateResponse.Parse(xmlDoc.DocumentElement);
                }
            }
            catch (XmlException ex)
            {
                // Only XmlException is caught. The raw reply text is traced next to the message to
                // help diagnose a malformed reply.
                Trace.WriteLine("Get LiveUpdate Error:" + ex.Message);
                Trace.WriteLine("The LiveUpdate Xml:" + result);
            }
        }


        /// <summary>
        /// Downloads the installer named by the last check into the temp folder. The caller's
        /// progress and completion handlers are attached to the shared client before the
        /// asynchronous download starts. The method returns without doing anything if neither URL
        /// was received.
        /// </summary>
        public void DownloadUpdateFile(DownloadProgressChangedEventHandler OnDownloadProgressChanged, AsyncCompletedEventHandler OnDownloadFileCompleted)
        {
            Uri uri;
            // A non-empty ExeUrl takes precedence over ExeTrialUrl. An empty or null value falls
            // through to the next choice.
            if (!string.IsNullOrEmpty(this.updateResponse.ExeUrl))
            {
                uri = new Uri(updateResponse.ExeUrl);
            }
            else if (!string.IsNullOrEmpty(updateResponse.ExeTrialUrl))
            {
                uri = new Uri(updateResponse.ExeTrialUrl);
            }
            else
            {
                return;
            }
            //获取file name
            if (uri.Segments.Length > 0)
            {
                // The last path segment, unescaped and with any trailing '/' removed, becomes the
                // file name. For example, a path ending /files/Setup%20v2.exe gives "Setup
                // v2.exe".
                this.fileName = Uri.UnescapeDataString(uri.Segments[uri.Segments.Length - 1]).TrimEnd('/');
            }
            //if filename is null or is not valid file , we update to default .net exe filename
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                this.fileName = "MobileGoUpdateTempFile.exe";
            }
            // FileName returns this stored path, so callers can find the file after
            // DownloadFileCompleted fires.
            this.fileName = Path.Combine(Path.GetTempPath(), this.fileName);
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnDownloadProgressChanged);
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(OnDownloadFileCompleted);
            // Progress and completion are reported only through the handlers attached above. The
            // file is written to the path stored in fileName.
            webClient.DownloadFileAsync(uri, this.fileName);
        }
        #endregion
    }

    /// <summary>
    /// The parser of response datas from host of LiveUpdate responsed
    /// </summary>
    public class UpdateResponse
    {
        #region Declaration
        /// <summary>
        /// Version entries in document order. NewestVersion treats the first entry as the newest.
        /// </summary>
        UpdateVersionList versionList;
        string exeUrl;
        string exeTrialUrl;
        string buyUrl;
        string regKeyCode;
        string confirm;
        string newestVersion;
        #endregion

        #region Constructor
        /// <summary>
        /// Create Instance
        /// </summary>
        public UpdateResponse()
        {
            versionList = new UpdateVersionList();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Get the ExeUrl
        /// </summary>
        public string ExeUrl
        {
            get { return this.exeUrl; }
        }

        /// <summary>
        /// Get the TrialExeUrl
        /// </summary>
        public string ExeTrialUrl
        {
            get { return this.exeTrialUrl; }
        }

        /// <summary>
        /// Get the BuyUrl
        /// </summary>
        public string BuyUrl
        {
            get { return this.buyUrl; }
        }

        /// <summary>
        /// Get the RegKeyCode
        /// </summary>
        public string RegKeyCode
        {
            get { return this.regKeyCode; }
        }

        /// <summary>
        /// Get the Confirm
        /// </summary>
        public string Confirm
        {
            get { return this.confirm; }
        }

        /// <summary>
        /// Get the VersionList
        /// </summary>
        public UpdateVersionList VersionList
        {
            get { return this.versionList; }
        }

        /// <summary>
        /// Get the NewestVersion
        /// </summary>
        public string NewestVersion
        {
            get
            {
                // Returns the first entry's Version and caches it in newestVersion. An empty list
                // gives string.Empty.
                if (this.versionList.Count > 0)
                {
                    this.newestVersion = this.versionList[0].Version;
                    return this.newestVersion;
                }
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Get the HTML String for showing WhatsNew
        /// </summary>
        public string WhatsNewHtml
        {
            get
            {
                // Builds an HTML fragment: a localized heading, then each version as a bold title
                // followed by a bullet list. When there is more than one version, only the first
                // is visible. The others sit in a hidden div that the embedded controlDIV script
                // reveals when the button is clicked, and the script also hides the button.
                StringBuilder strHtml = new StringBuilder();
                String strTitle = string.Empty;
                strHtml.AppendLine("<style>h1,h2,h3,h4,h5,li,tr,td,div,p,b,i,font {font-family:'Tahoma'}</style>");
                // The heading text depends on the count. More than one entry uses the key for
                // several versions, otherwise the single-version key is used.
                if (this.versionList.Count > 1)
                    strHtml.Append(WUL.Localization.ML.GetText("INF_Multi_version", "Found new versions, What's new:"));
                else
                    strHtml.Append(WUL.Localization.ML.GetText("INF_OneVersion", "Found new version, What's new:"));

                strHtml.AppendLine("<h4 style='margin:0 0 5px 0;padding:0;font-size:14px;font-weight:normal'>");
                strHtml.AppendLine(strTitle);
                strHtml.Append("</h4>");
                //字符串添加 div
                strHtml.Append("<script language=\"javascript\"  type=\"text/javascript\">");
                strHtml.Append("function controlDIV()");
                strHtml.Append("{                         ");
                strHtml.Append("       document.getElementById(\"my\").style.display=\"\";  ");
                strHtml.Append("       document.getElementById(\"bt_display\").style.display=\"none\";  ");
                strHtml.Append("}         ");
                strHtml.Append("</script>   ");
                strHtml.Append("<div id =1>");

                int index = 0;
                foreach (UpdateVersionItem item in this.versionList)
                {
                    index++;
                    // Each '\n'-separated line of the entry text becomes one list item. For
                    // example, "Fix A\nFix B" produces two <li> elements.
                    string[] textlist = item.Text.Split('\n');

                    strHtml.AppendLine(String.Format("<h5 style='margin:3px 0 3px 0;padding:0;font-weight:bold;font-size:15px'>{0:s} {1:s}:</h5>", WUL.Localization.ML.GetText("INF_UpdateVersion", "Version"), item.Version));

                    strHtml.AppendLine("<ul style='margin: 0 0 0 18px'>");
                    foreach (string str in textlist)
                    {
                        strHtml.AppendLine(string.Format("<li style='font-size:13px'>{0:s}</li>", str));
                    }

                    strHtml.AppendLine("</ul>");

                    // After the first version only: the visible div is closed, and when more
                    // versions follow, the reveal button is added and the hidden div is opened to
                    // receive the remaining entries.
                    if (index == 1)
                    {
                        if (this.versionList.Count > 1)
                        {
                            // The arrow image path is built from the application's startup folder.
                            string arrowImage = System.Windows.Forms.Application.StartupPath + "\\Skin\\Default\\updateDownArrow.png";


                            //完成添加
                            strHtml.Append("</div>");

                            //添加点击按钮
                            strHtml.AppendLine("<button id=\"bt_display\"  style=\"font-weight:bolder;color:#4A9BE2;text-align:left;background-color: transparent; border: 0;\" onclick=\"controlDIV()\"  />");
                            strHtml.Append(string.Format("<img src =\"{0} \"/>", arrowImage));
                            strHtml.Append("&nbsp;&nbsp;<u>" + WUL.Localization.ML.GetText("INF_ReadMoreVer", "Read more version") + "</u>");
                            strHtml.Append("</button>");


                            //添加IDdiv
                            strHtml.Append("<div  id =\"my\" style=\"display: none;\">");
                        }
                    }
                }

                // With several versions this closes the hidden div. With one version, or an empty
                // list, it closes the first div instead.
                strHtml.Append("</div>");

                return strHtml.ToString();
            }
        }

        /// <summary>
        /// Exposes the same list object as VersionList.
        /// </summary>
        public UpdateVersionList WhatsNewHtmlEx
        {
            get { return versionList; }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Process the Xml String
        /// </summary>
        /// <param name="xmlNode">The Xml node</param>
        public void Parse(XmlNode xmlNode)
        {
            // Reads the direct children of the root by element name. Unknown names are skipped,
            // and a repeated name keeps its last value. Nothing is cleared before the loop, so a
            // field absent from this reply keeps its earlier value.
            if (xmlNode == null)
                return;

            XmlNode newFeatureNode = null;
            XmlNode newFeatureNodeBuy = null;
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                switch (node.Name)
                {
                    case "ExeUrl_x64":
                        // The ExeUrl_x64 element fills exeUrl, which is the URL DownloadUpdateFile
                        // tries first.
                        this.exeUrl = node.InnerText;
                        break;
                    case "ExeTrialUrl":
                        this.exeTrialUrl = node.InnerText;
                        break;
                    case "BuyUrl":
                        this.buyUrl = node.InnerText;
                        break;
                    case "RegkeyCode":
                        this.regKeyCode = node.InnerText;
                        break;
                    case "Confirm":
                        this.confirm = node.InnerText;
                        break;
                    case "WhatNews":
                        newFeatureNode = node;
                        break;
                    case "BuyWhatNews":
                        newFeatureNodeBuy = node;
                        break;
                }
            }

            //Load the version list
            versionList.Clear();
            // The version list is rebuilt on every parse. Entries come from WhatNews. BuyWhatNews
            // is used only when WhatNews exists but yields no element children, so a reply that
            // has BuyWhatNews alone gives an empty list.
            if (newFeatureNode != null && LoadVersions(newFeatureNode) == 0)
                LoadVersions(newFeatureNodeBuy);
        }

        /// <summary>
        /// Appends one UpdateVersionItem per element child and returns how many were added. Text,
        /// comment and whitespace nodes are skipped, and a null node returns 0. Indexing by i lines
        /// up because the list is empty when this runs: Parse clears it first, and the second call
        /// happens only after the first added nothing.
        /// </summary>
        private int LoadVersions(XmlNode xmlNode)
        {
            if (xmlNode == null)
                return 0;

            int i = 0;
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    UpdateVersionItem item = new UpdateVersionItem();
                    this.versionList.Add(item);
                    this.versionList[i].Parse(node);

                    i++;
                }
            }
            return i;
        }

        /// <summary>
        /// Reset the Values
        /// </summary>
        public void Reset()
        {
            // Clears exeUrl, buyUrl, regKeyCode, confirm and the version list. ExeTrialUrl keeps
            // its previous value.
            this.exeUrl = string.Empty;
            this.buyUrl = string.Empty;
            this.regKeyCode = string.Empty;
            this.confirm = string.Empty;
            this.versionList.Clear();
        }
        #endregion
    }

    /// <summary>
    /// A single release entry, filled from an element's Version and Text children. Either value
    /// stays null when its child is missing.
    /// </summary>
    public class UpdateVersionItem
    {
        #region Declaration
        string version;
        string text;
        #endregion

        #region Constructor
        #endregion

        #region Public Properties
        /// <summary>
        /// Get the Version
        /// </summary>
        public string Version
        {
            get { return version; }
        }

        /// <summary>
        /// Get the Text
        /// </summary>
        public string Text
        {
            get { return text; }
        }
        #endregion

        #region Public Methods
        public void Parse(XmlNode xmlNode)
        {
            // When a child name repeats, the last one wins. InnerText includes the text of any
            // nested elements.
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                switch (node.Name)
                {
                    case "Version":
                        this.version = node.InnerText;
                        break;
                    case "Text":
                        this.text = node.InnerText;
                        break;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Named list type for version entries. It adds no members beyond
    /// List&lt;UpdateVersionItem&gt;.
    /// </summary>
    public class UpdateVersionList : List<UpdateVersionItem>
    {
        #region Public Methods

        #endregion
    }
}
