// Stand-in for another add-on's weather registry: the assembly name, the registered weathers and
// the weather change call that Gift's ModWeather finds by reflection. Not loaded unless a test
// touches it, so "absent" stays the default.
using System.Collections.Generic;

namespace WeatherRegistry
{
    public class Weather
    {
        public string Name { get; set; }
        public LevelWeatherType VanillaWeatherType { get; set; }
    }

    public static class WeatherManager
    {
        public static List<Weather> Weathers { get; set; } = new List<Weather>();
    }

    public static class WeatherController
    {
        public static void ChangeWeather(SelectableLevel level, LevelWeatherType weatherType) { }
    }
}
