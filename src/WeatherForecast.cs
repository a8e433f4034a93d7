/*
 * Forecast record; TemperatureF truncates, so 20°C gives 32 + (int)35.997 = 67.
 */
using System;

namespace api
{
    public class WeatherForecast
    {
        public DateOnly Date { get; set; }

        public int TemperatureC { get; set; }

        public int TemperatureF => 32 + (int)(TemperatureC / 0.5556);

        public string? Summary { get; set; }
    }
}
