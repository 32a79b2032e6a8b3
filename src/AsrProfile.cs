/*
 * Holds one ASR connection setup as mutable strings. Every new instance gets a fresh Guid Id and
 * the provider "doubao". Clone copies every property, including Id, so the copy can be edited
 * without touching the original.
 */
using System;

namespace LomoType
{
	public class AsrProfile
	{
		public string Id { get; set; } = Guid.NewGuid().ToString();
		public string Name { get; set; } = "";
		public string Provider { get; set; } = "doubao";
		public string Endpoint { get; set; } = "";
		public string AppKey { get; set; } = "";
		public string AccessKey { get; set; } = "";
		public string ResourceId { get; set; } = "";
		public string ApiKey { get; set; } = "";
		public string Token { get; set; } = "";
		public string Model { get; set; } = "";

		public AsrProfile Clone()
		{
			return new AsrProfile
			{
				Id = Id,
				Name = Name,
				Provider = Provider,
				Endpoint = Endpoint,
				AppKey = AppKey,
				AccessKey = AccessKey,
				ResourceId = ResourceId,
				ApiKey = ApiKey,
				Token = Token,
				Model = Model
			};
		}
	}
}
