/*
 * Converts between the JSON messages of the ASR form relay and the profile and provider-schema
 * objects the form dialog uses. ParseRequest turns an incoming request into an AsrFormRequest
 * holding an id, a provider list and an optional profile, and ToResponseJson and ToCancelJson
 * build the two kinds of reply under that id. JavaScriptSerializer maps JSON objects to
 * Dictionary<string, object>, and every reader here checks types and falls back to empty strings
 * or null instead of throwing. The schema classes at the end are read-only carriers built by
 * ParseProviders.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace LomoType
{
	public static class AsrFormRelayMessage
	{
		/// <summary>
		/// A null id is sent as an empty string, and a null form is serialized as a null "form"
		/// value. The profile's Id is not among the written keys.
		/// </summary>
		public static string ToResponseJson(string id, AsrProfile form)
		{
			var dict = new Dictionary<string, object>
			{
				["id"] = id ?? string.Empty,
				["form"] = FormToObject(form)
			};
			return new JavaScriptSerializer().Serialize(dict);
		}

		public static string ToCancelJson(string id)
		{
			var dict = new Dictionary<string, object>
			{
				["id"] = id ?? string.Empty
			};
			return new JavaScriptSerializer().Serialize(dict);
		}

		/// <summary>
		/// This never returns null. Null json is read as "{}", which gives an empty id and null
		/// providers and form. Any exception is swallowed, so values read before the failure are
		/// kept and the rest stay at their defaults.
		/// </summary>
		public static AsrFormRequest? ParseRequest(string? json)
		{
			var id = string.Empty;
			IReadOnlyList<ProviderSchema>? providers = null;
			AsrProfile? form = null;
			try
			{
				var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json ?? "{}");
				if (dict != null)
				{
					// A non-string id is kept in its ToString form, so the number 42 becomes "42".
					if (dict.TryGetValue("id", out var idValue) && idValue != null)
						id = idValue.ToString() ?? string.Empty;
					// The "not string" test is needed because a string is itself an IEnumerable of
					// chars and would otherwise be walked as a list.
					if (dict.TryGetValue("providers", out var pv) && pv is System.Collections.IEnumerable pvEnum and not string)
						providers = ParseProviders(pvEnum);
					if (dict.TryGetValue("form", out var fv) && fv is Dictionary<string, object> formDict)
						form = FormFromObject(formDict);
				}
			}
			catch
			{
			}
			return new AsrFormRequest(id, providers, form);
		}

		/// <summary>
		/// Any provider, credential field or model entry that is not a JSON object makes the whole
		/// result null rather than skipping that entry. The caller then treats the request as
		/// having no providers.
		/// </summary>
		private static IReadOnlyList<ProviderSchema>? ParseProviders(System.Collections.IEnumerable arr)
		{
			var list = new List<ProviderSchema>();
			foreach (var item in arr)
			{
				if (item is not Dictionary<string, object> dict) return null;
				var providerId = TryString(dict, "id");
				var displayName = TryString(dict, "displayName");
				var defaultEndpoint = TryString(dict, "defaultEndpoint");
				var fields = new List<CredentialFieldSchema>();
				// A missing or non-array "credentialFields" leaves an empty list. The same rule
				// applies to "models" below.
				if (dict.TryGetValue("credentialFields", out var cfv) && cfv is System.Collections.IEnumerable cfEnum and not string)
				{
					foreach (var cfObj in cfEnum)
					{
						if (cfObj is not Dictionary<string, object> cfDict) return null;
						fields.Add(new CredentialFieldSchema(
							TryString(cfDict, "key"),
							TryString(cfDict, "label"),
							cfDict.TryGetValue("default", out var d) ? (d?.ToString() ?? "") : ""));
					}
				}
				var models = new List<ModelOptionSchema>();
				if (dict.TryGetValue("models", out var mv) && mv is System.Collections.IEnumerable mEnum and not string)
				{
					foreach (var mObj in mEnum)
					{
						if (mObj is not Dictionary<string, object> mDict) return null;
						models.Add(new ModelOptionSchema(TryString(mDict, "id"), TryString(mDict, "label")));
					}
				}
				var freeText = false;
				// Only a real JSON boolean counts here, so the string "true" leaves freeText
				// false.
				if (dict.TryGetValue("freeTextModel", out var ftObj) && ftObj is bool ftb) freeText = ftb;
				var defaultModel = dict.TryGetValue("defaultModel", out var dmObj) && dmObj != null ? dmObj.ToString() : "";
				list.Add(new ProviderSchema(providerId, displayName, defaultEndpoint, fields, models, freeText, defaultModel));
			}
			return list;
		}

		/// <summary>
		/// A missing key and a null value both give "".
		/// </summary>
		private static string TryString(Dictionary<string, object> o, string key) =>
			o.TryGetValue(key, out var v) && v != null ? (v.ToString() ?? "") : "";

		private static Dictionary<string, object>? FormToObject(AsrProfile? p)
		{
			if (p == null) return null;
			return new Dictionary<string, object>
			{
				["name"] = p.Name ?? string.Empty,
				["provider"] = p.Provider ?? string.Empty,
				["endpoint"] = p.Endpoint ?? string.Empty,
				["appKey"] = p.AppKey ?? string.Empty,
				["accessKey"] = p.AccessKey ?? string.Empty,
				["resourceId"] = p.ResourceId ?? string.Empty,
				["apiKey"] = p.ApiKey ?? string.Empty,
				["token"] = p.Token ?? string.Empty,
				["model"] = p.Model ?? string.Empty
			};
		}

		/// <summary>
		/// Only keys present in the message overwrite the new profile. A missing "provider" keeps
		/// the AsrProfile default of "doubao", while an explicit null gives "". The profile always
		/// gets a fresh Guid Id, because Id is not read from the message.
		/// </summary>
		private static AsrProfile? FormFromObject(Dictionary<string, object> o)
		{
			var p = new AsrProfile();
			if (o.TryGetValue("name", out var n)) p.Name = n?.ToString() ?? string.Empty;
			if (o.TryGetValue("provider", out var pr)) p.Provider = pr?.ToString() ?? string.Empty;
			if (o.TryGetValue("endpoint", out var ep)) p.Endpoint = ep?.ToString() ?? string.Empty;
			if (o.TryGetValue("appKey", out var ak)) p.AppKey = ak?.ToString() ?? string.Empty;
			if (o.TryGetValue("accessKey", out var ax)) p.AccessKey = ax?.ToString() ?? string.Empty;
			if (o.TryGetValue("resourceId", out var ri)) p.ResourceId = ri?.ToString() ?? string.Empty;
			if (o.TryGetValue("apiKey", out var apiK)) p.ApiKey = apiK?.ToString() ?? string.Empty;
			if (o.TryGetValue("token", out var tok)) p.Token = tok?.ToString() ?? string.Empty;
			if (o.TryGetValue("model", out var md)) p.Model = md?.ToString() ?? string.Empty;
			return p;
		}
	}

	public sealed class AsrFormRequest
	{
		public string Id { get; }
		public IReadOnlyList<ProviderSchema>? Providers { get; }
		public AsrProfile? Form { get; }

		public AsrFormRequest(string id, IReadOnlyList<ProviderSchema>? providers, AsrProfile? form)
		{
			Id = id;
			Providers = providers;
			Form = form;
		}
	}

	public sealed class ProviderSchema
	{
		public string Id { get; }
		public string DisplayName { get; }
		public string DefaultEndpoint { get; }
		public IReadOnlyList<CredentialFieldSchema> CredentialFields { get; }
		public IReadOnlyList<ModelOptionSchema> Models { get; }
		public bool FreeTextModel { get; }
		public string DefaultModel { get; }

		/// <summary>
		/// Null models become an empty list and a null defaultModel becomes "". credentialFields is
		/// stored as given, so it may be null.
		/// </summary>
		public ProviderSchema(string id, string displayName, string defaultEndpoint,
			IReadOnlyList<CredentialFieldSchema> credentialFields,
			IReadOnlyList<ModelOptionSchema>? models = null,
			bool freeTextModel = false,
			string defaultModel = "")
		{
			Id = id;
			DisplayName = displayName;
			DefaultEndpoint = defaultEndpoint;
			CredentialFields = credentialFields;
			Models = models ?? new List<ModelOptionSchema>();
			FreeTextModel = freeTextModel;
			DefaultModel = defaultModel ?? "";
		}
	}

	public sealed class CredentialFieldSchema
	{
		public string Key { get; }
		public string Label { get; }
		public string Default { get; }

		public CredentialFieldSchema(string key, string label, string @default)
		{
			Key = key;
			Label = label;
			Default = @default;
		}
	}

	public sealed class ModelOptionSchema
	{
		public string Id { get; }
		public string Label { get; }

		public ModelOptionSchema(string id, string label)
		{
			Id = id;
			Label = label;
		}
	}
}
