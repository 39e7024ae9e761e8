using UnityEngine;

namespace RALNOFEN.Settings
{
    public class BaseSettingsMenu
    {
        // A switch of the settings menu, as it stores it: 1 on, absent off.
        public static bool GetSettingBool(string name)
        {
            // Any stored value other than 1 also reads as off.
            return PlayerPrefs.GetInt(name, 0) == 1;
        }
    }
}
