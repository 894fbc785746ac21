/*
 * Keeps the user-facing texts in one shared instance, looked up by key; some contain a {0}
 * placeholder that callers fill with String.Format, as the tests' waitForLog does.
 */
using System.Collections.Generic;

namespace VideoCapture
{
	/// <summary>
	/// Texts shown to the user, by key.
	/// </summary>
	public class Localisation
	{
		private static readonly Localisation instance = new Localisation();

		private readonly Dictionary<string, string> messages = new Dictionary<string, string>
		{
			{ "msgPressSomething", "Press a key or gamepad button for the action" },
			{ "msgActionAssigned", "Action assigned to {0}" },
			{ "msgCalibrationStep", "Calibration step: {0}" },
			{ "msgCalibrationCompleted", "Calibration completed" },
			{ "msgCalibrationReset", "Lens calibration reset" },
			{ "errStoppedListeningSensor", "Stopped listening to the sensor" },
			{ "errEstablishFail", "Could not establish the connection: {0}" },
			{ "msgFrameTooLarge", "Frame too large, dropped" },
			{ "errDeliverFrame", "Could not deliver the frame to the client" },
			{ "errClientStoppedRequesting", "The client stopped requesting frames" }
		};

		public static Localisation getInstance()
		{
			return instance;
		}

		public string getMsg(string key)
		{
			// The dictionary indexer throws KeyNotFoundException for a key not listed above, so
			// every key used elsewhere must appear in this table.
			return messages[key];
		}
	}
}
