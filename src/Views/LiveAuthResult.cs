using System;
using System.Windows;

namespace RalriRix.Views {
	public class LiveAuthResult {
		public LiveAuthResult( Uri resultUri ) {
			// The Uri returned by the LiveSDK is a query string. Parse out the useful bits of information.
			string resultString = resultUri.Query.TrimStart( '?' );
			// Each pair overwrites earlier ones, so a repeated key keeps its last value; unknown
			// keys are ignored.
			foreach( var arg in resultString.Split( '&' ) ) {
				string[] splitArg = arg.Split( '=' );
				switch( splitArg[0] ) {
					case "code":
						AuthorizeCode = splitArg[1];
						break;
					case "error":
						ErrorCode = splitArg[1];
						break;
					case "error_description":
						// Only the description is unescaped; code and error keep their raw query
						// form.
						ErrorDescription = Uri.UnescapeDataString( splitArg[1] );
						break;
				}
			}
		}
		/// <summary>
		/// Each stays null when its key is absent from the query.
		/// </summary>
		public string AuthorizeCode { get; private set; }
		public string ErrorCode { get; private set; }
		public string ErrorDescription { get; private set; }
	}
}
