/*
 * Parses an OAuth-style redirect URI whose fragment holds ampersand-separated key=value pairs,
 * keeping the access token and expiry as strings and ignoring every other key.
 */
using System;

namespace RalriRix.Views
{
	public class FacebookAuthResult
	{
		public FacebookAuthResult(Uri resultUri)
		{
			string data = resultUri.Fragment.TrimStart('#');

			var parameters = data.Split('&');
			foreach (var param in parameters)
			{
				var keyval = param.Split('=');
				switch (keyval[0])
				{
					case "access_token":
						this.AccessToken = keyval[1];
						break;
					case "expires_in":
						// Only the expiry value is unescaped; the token is stored exactly as it
						// appears in the fragment.
						this.ExpiresIn = Uri.UnescapeDataString(keyval[1]);
						break;
				}
			}
		}

		public string AuthorizeCode { get; private set; }
		public string AccessToken { get; private set; }
		public string ExpiresIn { get; private set; }
	}
}
