// Replacement of the Redmine client library the add-in imports: one request to Redmine's REST API
// in XML, at REDMINE_URL with the API key REDMINE_API_KEY, both from the environment.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Xml;

namespace GOMIBAKO.Redmine {
	static class RedmineClient {
		static readonly HttpClient Client = new HttpClient();

		/// <summary>
		/// Returns the answer's XML, or null when the answer is empty. An error answer is thrown
		/// with Redmine's own error texts, or its status where it gives none.
		/// </summary>
		internal static XmlDocument Send(HttpMethod method, string path, HttpContent content) {
			HttpRequestMessage request = new HttpRequestMessage(method, Environment.GetEnvironmentVariable("REDMINE_URL").TrimEnd('/') + "/" + path);
			request.Headers.Add("X-Redmine-API-Key", Environment.GetEnvironmentVariable("REDMINE_API_KEY"));
			request.Content = content;
			HttpResponseMessage response = Client.Send(request);
			string body = response.Content.ReadAsStringAsync().Result;
			XmlDocument doc = null;
			if (body.Trim().Length != 0) {
				doc = new XmlDocument();
				doc.LoadXml(body);
			}
			if (!response.IsSuccessStatusCode) {
				List<string> errors = new List<string>();
				if (doc != null) {
					foreach (XmlNode error in doc.SelectNodes("//error")) {
						errors.Add(error.InnerText);
					}
				}
				if (errors.Count == 0) {
					errors.Add(string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase));
				}
				throw new Exception(string.Format("Redmine: {0} {1}: {2}", method, path, string.Join(", ", errors.ToArray())));
			}
			return doc;
		}
	}
}
