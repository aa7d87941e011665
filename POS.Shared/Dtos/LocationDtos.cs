/*
 * Country, state and city lookup rows linked by code: a state carries its CountryCode and a city
 * its StateCode, while a city has only a Name and no code of its own.
 */
namespace POS.Shared.Dtos
{
    public class LocationCountryDto
    {
        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
    }

    public class LocationStateDto
    {
        public string Code { get; set; } = string.Empty;

        public string CountryCode { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
    }

    public class LocationCityDto
    {
        public string StateCode { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
    }
}
