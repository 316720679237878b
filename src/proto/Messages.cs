/*
 * Defines the message header types and their nested records for the proto library. Each ReadKey
 * maps a numeric key to one field and skips unknown keys, and each Write emits the same keys, so
 * key numbers, not declaration order, define the format and must stay matched between the two
 * methods. Optional fields are written only when they differ from the value in their DefaultValue
 * attribute, and a key absent from the input leaves the field's initializer in place. Enums travel
 * as uint.
 */
using System.ComponentModel;
using raksha;
using raksha.util;
using com.torvinex.network;


namespace com.torvinex.network.proto {
	public class ClientServerMessageHeader : ProtoItem {
		/// <summary>
		/// The DefaultValue attributes only describe defaults; the field initializers set the
		/// values, and Write tests against the same values.
		/// </summary>
		[DefaultValue("")]
		public string version = "";
		public string service = "";
		public string tokenid = "";
		[DefaultValue("")]
		public string authentication = "";
		[DefaultValue(false)] 
		public bool ignoreMaintenance;
		[DefaultValue(false)]
		public bool supportsCompression = false;
		[DefaultValue(Platform.NA)]
		public Platform platform = Platform.NA;
		[DefaultValue(0)]
		public int shard = 0;
		[DefaultValue("")]
		public string clide  = "";

		protected override void ReadKey(int _key, ProtoInput _input) {
			switch (_key) {
				case 1: version = _input.ReadString(); break;
				case 2: service = _input.ReadString(); break;
				case 3: tokenid = _input.ReadString(); break;
				case 4: authentication = _input.ReadString(); break;
				case 5: ignoreMaintenance = _input.ReadBool(); break;
				case 6: supportsCompression = _input.ReadBool(); break;
				// Key 7 is read as uint and cast to Platform, matching the uint cast in Write.
				case 7: platform = (Platform)_input.ReadUint(); break;
				case 8: shard = _input.ReadInt(); break;
				case 9: clide = _input.ReadString(); break;
				default: _input.Skip(); break;
			}
		}
		/// <summary>
		/// service and tokenid are always written, even when empty; the other fields are skipped at
		/// their defaults, e.g. shard 0 or platform NA produce no key.
		/// </summary>
		public override void Write(ProtoOutput _output) {
			if (!string.IsNullOrEmpty(version))
				_output.Write(1, version);
			_output.Write(2, service);
			_output.Write(3, tokenid);
			if (!string.IsNullOrEmpty(authentication))
				_output.Write(4, authentication);
			if (ignoreMaintenance)
				_output.Write(5, ignoreMaintenance);
			if (supportsCompression)
				_output.Write(6, supportsCompression);
			if (platform != Platform.NA)
				_output.Write(7, (uint)platform);
			if (shard != 0)
				_output.Write(8, shard);
			if (!string.IsNullOrEmpty(clide))
				_output.Write(9, clide);
		}
	}

	/// <summary>
	/// Keys 4 and 5 are newversion and status, the opposite order from their declarations.
	/// </summary>
	public class ServerClientMessageHeader : ProtoItem {
		public string version = "";
		public long timestamp = 0L;
		public string tokenid = "";
		[DefaultValue(GatewayStatus.GW_OK)]
		public GatewayStatus status = GatewayStatus.GW_OK;
		[DefaultValue(null)]
		public VersionInfoTO newversion;
		public SystemMessageTO[] messages = new SystemMessageTO[0];
		[DefaultValue(false)]
		public bool compressed = false;
		[DefaultValue("")]
		public string redirectHost = "";
		[DefaultValue(0)]
		public int redirectPort = 0;

		protected override void ReadKey(int _key, ProtoInput _input) {
			switch (_key) {
				case 1: version = _input.ReadString(); break;
				case 2: timestamp = _input.ReadLong(); break;
				case 3: tokenid = _input.ReadString(); break;
				// The nested version record is read as a whole object, and key 6 as an array of
				// SystemMessageTO.
				case 4: newversion = (VersionInfoTO)_input.ReadObject(typeof(VersionInfoTO)); break;
				case 5: status = (GatewayStatus)_input.ReadUint(); break;
				case 6: messages = (SystemMessageTO[])_input.ReadObjects(typeof(SystemMessageTO)); break;
				case 7: compressed = _input.ReadBool(); break;
				case 8: redirectHost = _input.ReadString(); break;
				case 9: redirectPort = _input.ReadInt(); break;
				default: _input.Skip(); break;
			}
		}
		/// <summary>
		/// version, timestamp and tokenid are always written; messages is passed to Write whenever
		/// it is non-null, including an empty array.
		/// </summary>
		public override void Write(ProtoOutput _output) {
			_output.Write(1, version);
			_output.Write(2, timestamp);
			_output.Write(3, tokenid);
			if (newversion != null)
				_output.Write(4, newversion);
			if (status != GatewayStatus.GW_OK)
				_output.Write(5, (uint)status);
			if (messages != null)
				_output.Write(6, messages);
			if (compressed)
				_output.Write(7, compressed);
			if (!string.IsNullOrEmpty(redirectHost))
				_output.Write(8, redirectHost);
			if (redirectPort != 0)
				_output.Write(9, redirectPort);
		}
	}

	public class SystemMessageTO : ProtoItem {
		public string text = "";
		public long expiry = 0L;

		protected override void ReadKey(int _key, ProtoInput _input) {
			switch (_key) {
				case 1: text = _input.ReadString(); break;
				case 2: expiry = _input.ReadLong(); break;
			default: _input.Skip(); break;
			}
		}
		/// <summary>
		/// Both keys are always written, even when text is empty and expiry is 0.
		/// </summary>
		public override void Write(ProtoOutput _output) {
			_output.Write(1, text);
			_output.Write(2, expiry);
		}
	}

	public class VersionInfoTO : ProtoItem {
		public string latestVersion = "";
		[DefaultValue("")]
		public string appleUpgradeUrl = "";
		[DefaultValue("")]
		public string androidUpgradeUrl = "";
		public bool forcedUpgrade = false;

		protected override void ReadKey(int _key, ProtoInput _input) {
			switch (_key) {
				case 1: latestVersion = _input.ReadString(); break;
				case 2: appleUpgradeUrl = _input.ReadString(); break;
				case 3: androidUpgradeUrl = _input.ReadString(); break;
				case 4: forcedUpgrade = _input.ReadBool(); break;
				default: _input.Skip(); break;
			}
		}
		/// <summary>
		/// latestVersion and forcedUpgrade are always written; the two upgrade URLs only when
		/// non-empty.
		/// </summary>
		public override void Write(ProtoOutput _output) {
			_output.Write(1, latestVersion);
			if (!string.IsNullOrEmpty(appleUpgradeUrl))
				_output.Write(2, appleUpgradeUrl);
			if (!string.IsNullOrEmpty(androidUpgradeUrl))
				_output.Write(3, androidUpgradeUrl);
			_output.Write(4, forcedUpgrade);
		}
	}
}
