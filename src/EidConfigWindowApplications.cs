using System;
using System.Collections;
using System.Text.RegularExpressions;
using Mono.Unix;

namespace eIDConfig
{
	public partial class EidConfigWindow
	{
		/// <summary>
		/// Reads each application's eID status from the eID script ("-s" prints one
		/// "Application: enabled|disabled|partial" line per application) into its check box.
		/// </summary>
		private void GetApplicationsEidStatus ()
		{
			ArrayList lines;
			if (RunEidScript ("-s", out lines) != 0) {
				throw new EidConfigWindowException (Catalog.GetString ("Could not read the applications' eID status!"));
			}
			foreach (string line in lines) {
				Match match = Regex.Match (line, "^(Evolution|Firefox|OpenOffice|Thunderbird): (enabled|disabled|partial)$");
				if (!match.Success) {
					continue;
				}
				Gtk.CheckButton checkButton = ckbEvolution;
				switch (match.Groups[1].Value) {
				case "Firefox": checkButton = ckbFirefox; break;
				case "OpenOffice": checkButton = ckbOpenOffice; break;
				case "Thunderbird": checkButton = ckbThunderbird; break;
				}
				checkButton.Inconsistent = match.Groups[2].Value == "partial";
				checkButton.Active = match.Groups[2].Value == "enabled";
			}
		}
	}
}
