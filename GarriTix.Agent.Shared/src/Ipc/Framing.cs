/*
 * Sends and receives JSON messages over a stream, each framed by a 4-byte little-endian length
 * prefix. WriteAsync serializes the payload's runtime type, prefixes its size, then writes and
 * flushes the frame. ReadAsync reads exactly the prefix and then exactly that many body bytes
 * before deserializing. The shared default options carry a converter that picks the concrete
 * message class from the Kind property on read and from the runtime type on write.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GarriTix.Agent.Shared.Ipc
{
	public static class Framing
	{
		/// <summary>
		/// Built once and used by every call that passes no options. Because it carries the
		/// polymorphic converter, ReadAsync&lt;object&gt; or ReadAsync&lt;ServerRequest&gt; yields
		/// the concrete record named by Kind.
		/// </summary>
		public static readonly JsonSerializerOptions DefaultJsonOptions = CreateDefault();

		private static JsonSerializerOptions CreateDefault() => new JsonSerializerOptions()
		{
			PropertyNameCaseInsensitive = true,
			Converters = { new IpcPolymorphicConverter() }
		};

		// Protocole binaire :
		// 4 octets (int32 little-endian) = taille UTF-8 JSON
		// + payload UTF-8 JSON
		public static async Task WriteAsync(Stream s, object payload, CancellationToken ct, JsonSerializerOptions? opts = null)
		{
			// Passing the runtime type makes the serializer write every property of the concrete
			// record, not only those of the declared parameter type.
			Type t = payload.GetType();

			// Force l'enveloppe Kind quelle que soit la classe runtime
			opts ??= DefaultJsonOptions;
			byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, t, opts);
			int len = bytes.Length;
			// Skipping zeroing is fine: the four header bytes and the copied body together fill
			// every slot of the array.
			byte[] frame = GC.AllocateUninitializedArray<byte>(len + 4, false);
			// Low byte first. A 300-byte body (0x12C) gives the prefix 2C 01 00 00, which
			// ReadAsync rebuilds with the matching shifts.
			frame[0] = (byte)len;
			frame[1] = (byte)(len >> 8);
			frame[2] = (byte)(len >> 16);
			frame[3] = (byte)(len >> 24);

			Buffer.BlockCopy(bytes, 0, frame, 4, len);

			// Header and body go out in one write. The flush then pushes them through any
			// buffering, so the peer's read of the frame is not left waiting.
			await s.WriteAsync(frame, ct);
			await s.FlushAsync(ct);
		}

		public static async Task<T?> ReadAsync<T>(Stream s, CancellationToken ct, JsonSerializerOptions? opts = null)
		{
			byte[] lenBuf = new byte[4];
			await ReadExactlyAsync(s, lenBuf, 0, 4, ct);
			int len = lenBuf[0]
				| (lenBuf[1] << 8)
				| (lenBuf[2] << 16)
				| (lenBuf[3] << 24);

			// Zero, negative and over-8 MiB (8,388,608 bytes) lengths are rejected before any
			// allocation. A prefix with its top bit set decodes to a negative int and is rejected
			// here.
			if (len <= 0 || len > 8 * 1024 * 1024)
			{
				throw new InvalidDataException($"Invalid message length: {len}");
			}

			// Uninitialized memory is acceptable because ReadExactlyAsync either fills all len
			// bytes or throws.
			byte[] buf = GC.AllocateUninitializedArray<byte>(len, false);
			await ReadExactlyAsync(s, buf, 0, len, ct);

			opts ??= DefaultJsonOptions;
			return JsonSerializer.Deserialize<T>(buf, opts);
		}

		/// <summary>
		/// Loops because a stream read may return fewer bytes than asked. Each pass asks only for
		/// the remainder, at offset o+rTot. A zero-byte read means the stream ended mid-frame and
		/// raises EndOfStreamException instead of returning a partial buffer.
		/// </summary>
		private static async Task ReadExactlyAsync(Stream s, byte[] b, int o, int c, CancellationToken ct)
		{
			int rTot = 0;
			while (rTot < c)
			{
				int r = await s.ReadAsync(b.AsMemory(o + rTot, c - rTot), ct);
				if (r == 0)
				{
					throw new EndOfStreamException();
				}
				rTot += r;
			}
		}

		public sealed class IpcPolymorphicConverter : JsonConverter<object>
		{
			/// <summary>
			/// Concrete records are not matched, so the Serialize and Deserialize calls inside Read
			/// and Write use default handling and do not re-enter this converter.
			/// </summary>
			public override bool CanConvert(Type typeToConvert)
				=> typeToConvert == typeof(ServerRequest)
				|| typeToConvert == typeof(ServerResponse)
				|| typeToConvert == typeof(object);

			public override object? Read(
				ref Utf8JsonReader reader,
				Type typeToConvert,
				JsonSerializerOptions options)
			{
				using JsonDocument doc = JsonDocument.ParseValue(ref reader);
				var root = doc.RootElement;
				// GetProperty is case-sensitive and throws when Kind is absent. The value must
				// equal a class name exactly, such as "InstallRequest"; any other value falls to
				// the NotSupportedException arm below.
				string kind = root.GetProperty("Kind").GetString()!;

				return kind switch
				{
					nameof(AckResponse) => JsonSerializer.Deserialize<AckResponse>(root, options)!,
					nameof(GetCatalogResponse) => JsonSerializer.Deserialize<GetCatalogResponse>(root, options)!,
					nameof(GetPolicyResponse) => JsonSerializer.Deserialize<GetPolicyResponse>(root, options)!,
					nameof(GetCatalogRequest) => JsonSerializer.Deserialize<GetCatalogRequest>(root, options)!,
					nameof(InstallRequest) => JsonSerializer.Deserialize<InstallRequest>(root, options)!,
					nameof(UninstallRequest) => JsonSerializer.Deserialize<UninstallRequest>(root, options)!,
					nameof(SubscribeStatusRequest) => JsonSerializer.Deserialize<SubscribeStatusRequest>(root, options)!,
					nameof(GetPolicyRequest) => JsonSerializer.Deserialize<GetPolicyRequest>(root, options)!,
					nameof(StatusEvent) => JsonSerializer.Deserialize<StatusEvent>(root, options)!,
					nameof(DownloadComplexRequest) => JsonSerializer.Deserialize<DownloadComplexRequest>(root, options)!,
					nameof(DownloadSimpleRequest) => JsonSerializer.Deserialize<DownloadSimpleRequest>(root, options)!,
					nameof(DownloadJsonRequest) => JsonSerializer.Deserialize<DownloadJsonRequest>(root, options)!,
					nameof(DownloadJsonResponse) => JsonSerializer.Deserialize<DownloadJsonResponse>(root, options)!,
					_ => throw new NotSupportedException("Kind unknown: " + kind)
				};
			}

			public override void Write(
				Utf8JsonWriter writer,
				object value,
				JsonSerializerOptions options)
			{
				// Each arm serializes through the concrete type, so the record's own properties,
				// including Kind, are written. Any type not listed throws with its full type name.
				switch (value)
				{
					case AckResponse r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case GetCatalogRequest r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case InstallRequest r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case UninstallRequest r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case SubscribeStatusRequest r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case GetPolicyRequest r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case GetCatalogResponse r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case GetPolicyResponse r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case StatusEvent r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case DownloadComplexRequest r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case DownloadSimpleRequest r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case DownloadJsonRequest r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					case DownloadJsonResponse r:
						JsonSerializer.Serialize(writer, r, options);
						break;
					default:
						throw new NotSupportedException(value.GetType().FullName);
				}
			}
		}
	}
}
