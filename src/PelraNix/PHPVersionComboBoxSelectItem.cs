namespace PelraNix
{
    /// <summary>
    /// An entry of the Settings view's PHP version list: the version value that is stored, and
    /// the label that is shown.
    /// </summary>
    public class PHPVersionComboBoxSelectItem
    {
        public string phpverion;
        public string label;

        public PHPVersionComboBoxSelectItem(string version) : this(version, version)
        {
        }

        public PHPVersionComboBoxSelectItem(string version, string label)
        {
            this.phpverion = version;
            this.label = label;
        }

        public override string ToString()
        {
            return label;
        }
    }
}
