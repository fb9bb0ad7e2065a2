namespace VikingWards.Configuration
{
    /// <summary>
    /// Mirror class for ConfigurationManager attributes.
    /// Provides rich tooltips and UI grouping in runtime configuration menus.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        /// <summary>
        /// If set to false, the setting will not be shown in the settings UI.
        /// </summary>
        public bool? Browsable;

        /// <summary>
        /// Category or group header under which the setting appears in the menu.
        /// </summary>
        public string Category;

        /// <summary>
        /// A custom explicit default value displayed in the manager.
        /// </summary>
        public bool? DefaultValue;

        /// <summary>
        /// Whether to hide the standard "Reset" button next to the setting.
        /// </summary>
        public bool? HideDefaultButton;

        /// <summary>
        /// Whether to hide the raw key/name label next to the setting.
        /// </summary>
        public bool? HideSettingName;

        /// <summary>
        /// Detailed text tooltip shown on mouse hover or help icon click.
        /// </summary>
        public string Description;

        /// <summary>
        /// Numerical rank for sorting settings in the manager interface.
        /// </summary>
        public int? Order;

        /// <summary>
        /// If true, the value is locked and cannot be changed through the UI.
        /// </summary>
        public bool? ReadOnly;

        /// <summary>
        /// Marks the setting as an advanced setting requiring a special "Advanced" toggle to view.
        /// </summary>
        public bool? IsAdvanced;

        /// <summary>
        /// If true, the setting can only be edited by server administrators.
        /// </summary>
        public bool? IsAdminOnly;
    }
}
