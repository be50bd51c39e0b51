using System.Xml;


namespace ZalvoVel.RulesHandling
{
	public class TargetPage
	{

        private XmlNode xmlNode;

        private string _Url = "";
        public string Url
        {
            get
            {
                return _Url;
            }
            set
            {
                _Url = value;
            }
        }
        private bool _AutoAsign = false;

        public bool AutoAsign
        {
            get
            {
                return _AutoAsign;
            }
            set
            {
                _AutoAsign = value;
            }
        }
        /// <summary>
        /// Throws if the node has no "url" attribute. AutoAsign comes from the "autoAsign"
        /// attribute; when it is missing or the parse fails, AutoAsign stays false.
        /// </summary>
        public TargetPage(XmlNode xmlNode)
        {
            this.xmlNode = xmlNode;
            this.Url = xmlNode.Attributes["url"].Value;
            if (xmlNode.Attributes["autoAsign"] != null)
                bool.TryParse(xmlNode.Attributes["autoAsign"].Value, out _AutoAsign);

        }
        public TargetPage(string url, bool autoassin)
        {
            this.Url = url;
            this._AutoAsign = autoassin;

        }
	}
}
