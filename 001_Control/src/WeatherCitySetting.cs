namespace ShallowSeaControl
{
    internal static class WeatherCitySetting
    {
        internal const int MaxLength = 100;

        /// <summary>
        /// Accepts only a string. After trimming it must be 1 to 100 characters with no control
        /// characters. On failure city is null.
        /// </summary>
        internal static bool TryNormalize(object raw, out string city)
        {
            city = null;
            string text = raw as string;
            if (text == null) return false;
            text = text.Trim();
            if (text.Length == 0 || text.Length > MaxLength) return false;
            foreach (char c in text)
                if (char.IsControl(c)) return false;
            city = text;
            return true;
        }
    }
}
