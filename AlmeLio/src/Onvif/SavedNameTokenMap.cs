/*
 * Holds saved settings keyed by a token and converts lists of them between JSON text and objects,
 * returning an empty list for missing text.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace AlmeLio.Onvif
{
	public class SavedNameTokenMap
	{
        public string Token { get; set; }
		public string Name { get; set; }
		public string Image { get; set; }

		public double ZFactor { get; set; }
		public int X { get; set; }

		public int Y { get; set; }

		public VirtualCameraConfigParams[] VirtualViews { get; set; }

		public static List<SavedNameTokenMap> Deserialize(string fromConfig)
		{
            if (string.IsNullOrEmpty(fromConfig))
			    return new List<SavedNameTokenMap>();

			// Any parse failure is swallowed, so malformed text yields an empty list rather than
			// an exception.
			try
			{
				return Utilities.Json.Deserialize<List<SavedNameTokenMap>>(fromConfig);
			}
			catch
			{

			}
			return new List<SavedNameTokenMap>();
		}


		public static string Serialize(List<SavedNameTokenMap> map)
		{
			return JsonSerializer.Serialize(map);
		}
	}
}
