/*
 * Defines the VNW packet and its wire format. The Build methods fill a packet, ToBytes and WriteTo
 * turn it into a length-prefixed frame, and ReadFrom and FromBytes turn a frame back into a
 * packet. Both directions take the link's VNWCapabilities, which decide whether data is compressed
 * and whether query and data are encrypted with the session algorithm. On writing, data is
 * compressed first and then encrypted; on reading, the steps are undone in reverse order. The
 * property byte of the frame records which steps were applied, so the reader does not have to
 * guess.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace NetworkLayer.Comm
{
	/// <summary>
	/// Type d'un paquet du protocole VNW
	/// </summary>
	public enum VNWTypePacket : byte
	{
		Query = 1,
		Answer = 2,
		Notice = 3
	}

	/// <summary>
	/// Propriétés d'un paquet (combinables)
	/// </summary>
	[Flags]
	public enum VNWPropertiesPacket : byte
	{
		None = 0,
		/// <summary>Contenu sensible à ne pas journaliser</summary>
		Sensible = 1,
		CryptedData = 2,
		CryptedQuery = 4,
		Zipped = 8
	}

	/// <summary>
	/// Chiffrement demandé pour l'envoi d'un paquet
	/// </summary>
	public enum VNWCrypting
	{
		None = 0,
		/// <summary>
		/// CryptNoCrypt has the same value as None, so the two names are interchangeable in
		/// comparisons such as the one in ToBytes.
		/// </summary>
		CryptNoCrypt = 0,
		/// <summary>Seules les données sont chiffrées</summary>
		CryptData = 1,
		/// <summary>La commande et les données sont chiffrées</summary>
		CryptQuery = 2
	}

	/// <summary>
	/// Paquet du protocole VNW. Trame : longueur (int32 big-endian) puis
	/// version, type, propriétés, code réponse (int32), commande et données (int32 + octets UTF-8).
	/// </summary>
	public class VNWPacket
	{
		/// <summary>
		/// Written as the first payload byte; FromBytes rejects any frame whose first byte differs.
		/// </summary>
		public const byte WireVersion = 1;
		/// <summary>Taille maximale d'une trame acceptée</summary>
		public const int MaxFrameSize = 64 * 1024 * 1024;
		/// <summary>Préfixe de la commande d'une notification</summary>
		public const char NoticePrefix = '!';

		public VNWTypePacket Type = VNWTypePacket.Query;
		public VNWPropertiesPacket Properties = VNWPropertiesPacket.None;
		public int iResponse = 0;
		public string Query = "";
		public string Data = "";
		/// <summary>
		/// Encryption requested when sending; after FromBytes it reports what the received frame
		/// used.
		/// </summary>
		public VNWCrypting Encryption = VNWCrypting.None;

		public VNWPacket() { }

		public static VNWPacket BuildQuery(string Cmd, params object[] Args)
		{
			VNWPacket Pkt = new VNWPacket();
			Pkt.Type = VNWTypePacket.Query;
			// With no arguments, a command whose first space is after its first character is split
			// at that space: "get a b" gives Query "get" and Data "a b". A space at position 0
			// prevents the split, so " x y" stays whole in Query.
			if ((Args == null || Args.Length == 0) && Cmd.IndexOf(' ') > 0)
			{ // Commande complète : "cmd arguments"
				int Sp = Cmd.IndexOf(' ');
				Pkt.Query = Cmd.Substring(0, Sp);
				Pkt.Data = Cmd.Substring(Sp + 1);
				return Pkt;
			}
			Pkt.Query = Cmd;
			// Arguments are converted with Convert.ToString and joined by single spaces:
			// BuildQuery("put", 3, "f") gives Data "3 f".
			if (Args != null && Args.Length > 0)
			{
				string[] S = new string[Args.Length];
				for (int i = 0; i < Args.Length; i++) S[i] = Convert.ToString(Args[i]);
				Pkt.Data = string.Join(" ", S);
			}
			return Pkt;
		}

		public static VNWPacket BuildAnswer(int Code, string Data)
		{
			VNWPacket Pkt = new VNWPacket();
			Pkt.Type = VNWTypePacket.Answer;
			Pkt.iResponse = Code;
			Pkt.Data = Data ?? "";
			return Pkt;
		}

		public static VNWPacket BuildNotice(string Head, string Msg)
		{
			VNWPacket Pkt = new VNWPacket();
			Pkt.Type = VNWTypePacket.Notice;
			// The prefix marks the command as a notice name; NoticeHead strips it again, so
			// BuildNotice("X", m).NoticeHead is "X".
			Pkt.Query = NoticePrefix + Head;
			Pkt.Data = Msg ?? "";
			return Pkt;
		}

		/// <summary>
		/// Nom de la notification (sans préfixe) pour un paquet de type Notice
		/// </summary>
		public string NoticeHead
		{
			get { return (Query.Length > 0 && Query[0] == NoticePrefix) ? Query.Substring(1) : Query; }
		}

		public void SetEncryption(VNWCrypting Crypting)
		{
			Encryption = Crypting;
		}

		#region Trame
		/// <summary>
		/// Construit le contenu de la trame (sans la longueur) selon les capacités du lien
		/// </summary>
		public byte[] ToBytes(VNWCapabilities Caps)
		{
			byte[] BQuery = Encoding.UTF8.GetBytes(Query ?? "");
			byte[] BData = Encoding.UTF8.GetBytes(Data ?? "");
			// Only the Sensible bit of the caller's properties is kept; the Zipped and Crypted
			// bits are recomputed from what actually happens below.
			VNWPropertiesPacket Props = Properties & VNWPropertiesPacket.Sensible;
			// Only Data is compressed, and only above the threshold: with SupportZipping 100, a
			// 150-byte body is zipped and a 100-byte one is not.
			if (Caps != null && Caps.SupportZipping > 0 && BData.Length > Caps.SupportZipping)
			{
				BData = Zip(BData);
				Props |= VNWPropertiesPacket.Zipped;
			}
			// If the link has no session key yet (CanCrypt false), the requested encryption is not
			// applied and no Crypted bit is set, so the peer reads the packet in clear. Encryption
			// runs on the already zipped bytes.
			if (Caps != null && Encryption != VNWCrypting.None && Caps.CanCrypt)
			{
				BData = Crypt(Caps.CryptProvider, BData, true);
				Props |= VNWPropertiesPacket.CryptedData;
				if (Encryption == VNWCrypting.CryptQuery)
				{
					BQuery = Crypt(Caps.CryptProvider, BQuery, true);
					Props |= VNWPropertiesPacket.CryptedQuery;
				}
			}
			using (MemoryStream MS = new MemoryStream())
			{
				BinaryWriter BW = new BinaryWriter(MS);
				// BinaryWriter writes the int32 fields little-endian, unlike the big-endian frame
				// length that WriteTo puts in front.
				BW.Write(WireVersion);
				BW.Write((byte)Type);
				BW.Write((byte)Props);
				BW.Write(iResponse);
				BW.Write(BQuery.Length);
				BW.Write(BQuery);
				BW.Write(BData.Length);
				BW.Write(BData);
				BW.Flush();
				return MS.ToArray();
			}
		}

		/// <summary>
		/// Relit un paquet depuis le contenu d'une trame
		/// </summary>
		public static VNWPacket FromBytes(byte[] Frame, VNWCapabilities Caps)
		{
			using (MemoryStream MS = new MemoryStream(Frame))
			{
				BinaryReader BR = new BinaryReader(MS);
				byte Version = BR.ReadByte();
				if (Version != WireVersion)
					throw new InvalidDataException("Version de trame VNW inconnue : " + Version);
				VNWPacket Pkt = new VNWPacket();
				Pkt.Type = (VNWTypePacket)BR.ReadByte();
				// Enum.IsDefined limits the type byte to 1, 2 or 3; any other value aborts the
				// frame.
				if (!Enum.IsDefined(typeof(VNWTypePacket), Pkt.Type))
					throw new InvalidDataException("Type de paquet VNW inconnu");
				VNWPropertiesPacket Props = (VNWPropertiesPacket)BR.ReadByte();
				Pkt.iResponse = BR.ReadInt32();
				// Block lengths are bounded by the payload size, so a corrupt length fails without
				// a huge allocation.
				byte[] BQuery = ReadBlock(BR, Frame.Length);
				byte[] BData = ReadBlock(BR, Frame.Length);
				// Decryption must come before UnZip because ToBytes compressed before encrypting.
				if ((Props & (VNWPropertiesPacket.CryptedData | VNWPropertiesPacket.CryptedQuery)) != 0)
				{
					if (Caps == null || !Caps.CanCrypt)
						throw new CryptographicException("Paquet chiffré reçu sans clef de session");
					if ((Props & VNWPropertiesPacket.CryptedData) != 0) BData = Crypt(Caps.CryptProvider, BData, false);
					if ((Props & VNWPropertiesPacket.CryptedQuery) != 0) BQuery = Crypt(Caps.CryptProvider, BQuery, false);
					// A frame with the CryptedQuery bit is reported as CryptQuery; any other
					// encrypted frame is reported as CryptData.
					Pkt.Encryption = (Props & VNWPropertiesPacket.CryptedQuery) != 0 ? VNWCrypting.CryptQuery : VNWCrypting.CryptData;
				}
				if ((Props & VNWPropertiesPacket.Zipped) != 0) BData = UnZip(BData);
				Pkt.Properties = Props & VNWPropertiesPacket.Sensible;
				Pkt.Query = Encoding.UTF8.GetString(BQuery);
				Pkt.Data = Encoding.UTF8.GetString(BData);
				return Pkt;
			}
		}

		private static byte[] ReadBlock(BinaryReader BR, int Max)
		{
			int Len = BR.ReadInt32();
			if (Len < 0 || Len > Max)
				throw new InvalidDataException("Longueur de bloc VNW invalide");
			byte[] B = BR.ReadBytes(Len);
			// BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing,
			// hence the explicit length check.
			if (B.Length != Len)
				throw new EndOfStreamException();
			return B;
		}

		/// <summary>
		/// Ecrit la trame complète (longueur + contenu) sur le flux
		/// </summary>
		public int WriteTo(Stream S, VNWCapabilities Caps)
		{
			byte[] Payload = ToBytes(Caps);
			byte[] Frame = new byte[Payload.Length + 4];
			int L = Payload.Length;
			// The payload length alone, big-endian: 300 bytes gives 00 00 01 2C. The returned size
			// includes these four bytes and is what the link statistics count.
			Frame[0] = (byte)(L >> 24); Frame[1] = (byte)(L >> 16); Frame[2] = (byte)(L >> 8); Frame[3] = (byte)L;
			Buffer.BlockCopy(Payload, 0, Frame, 4, L);
			S.Write(Frame, 0, Frame.Length);
			S.Flush();
			return Frame.Length;
		}

		/// <summary>
		/// Lit la trame suivante ; renvoie null si le flux est terminé proprement avant une trame.
		/// </summary>
		public static VNWPacket ReadFrom(Stream S, VNWCapabilities Caps, out int FrameSize)
		{
			FrameSize = 0;
			byte[] Head = new byte[4];
			// End of stream before any header byte is the only clean end; it yields null, which
			// the listening loop treats as the link closing.
			if (!ReadFull(S, Head, true))
				return null;
			int L = (Head[0] << 24) | (Head[1] << 16) | (Head[2] << 8) | Head[3];
			// Lengths of zero or less, and lengths above MaxFrameSize (67,108,864 bytes), are
			// rejected before the buffer is allocated.
			if (L <= 0 || L > MaxFrameSize)
				throw new InvalidDataException("Taille de trame VNW invalide : " + L);
			byte[] Payload = new byte[L];
			ReadFull(S, Payload, false);
			FrameSize = L + 4;
			return FromBytes(Payload, Caps);
		}

		private static bool ReadFull(Stream S, byte[] Buffer, bool EofAllowed)
		{
			int Read = 0;
			while (Read < Buffer.Length)
			{
				int N = S.Read(Buffer, Read, Buffer.Length - Read);
				if (N <= 0)
				{
					// End of stream is tolerated only when nothing has been read yet; a partial
					// header or payload throws.
					if (Read == 0 && EofAllowed) return false;
					throw new EndOfStreamException();
				}
				Read += N;
			}
			return true;
		}
		#endregion

		#region Chiffrement / compression
		/// <summary>
		/// Chiffre avec un IV aléatoire placé en tête, ou déchiffre en le relisant
		/// </summary>
		private static byte[] Crypt(SymmetricAlgorithm Algo, byte[] Input, bool Encrypt)
		{
			// The session algorithm of a link is shared by the sending threads and the listening
			// thread, so each use locks the object itself.
			lock (Algo)
			{
				// The IV is one block long: 8 bytes for DES and TripleDES, 16 for AES.
				int IVLen = Algo.BlockSize / 8;
				if (Encrypt)
				{
					byte[] IV = new byte[IVLen];
					using (RandomNumberGenerator Rng = RandomNumberGenerator.Create()) Rng.GetBytes(IV);
					using (ICryptoTransform T = Algo.CreateEncryptor(Algo.Key, IV))
					{
						// The output is the IV followed by the ciphertext; with AES and its
						// default padding, 5 input bytes give 16 + 16 = 32 bytes.
						byte[] C = T.TransformFinalBlock(Input, 0, Input.Length);
						byte[] R = new byte[IVLen + C.Length];
						Buffer.BlockCopy(IV, 0, R, 0, IVLen);
						Buffer.BlockCopy(C, 0, R, IVLen, C.Length);
						return R;
					}
				}
				// Decryption reads the IV back from the first block of the input and deciphers the
				// rest.
				if (Input.Length < IVLen)
					throw new CryptographicException("Bloc chiffré tronqué");
				byte[] IV2 = new byte[IVLen];
				Buffer.BlockCopy(Input, 0, IV2, 0, IVLen);
				using (ICryptoTransform T = Algo.CreateDecryptor(Algo.Key, IV2))
				{
					return T.TransformFinalBlock(Input, IVLen, Input.Length - IVLen);
				}
			}
		}

		private static byte[] Zip(byte[] Input)
		{
			using (MemoryStream MS = new MemoryStream())
			{
				// leaveOpen is true so that the GZip trailer is written when Z is disposed, before
				// MS.ToArray reads the buffer.
				using (GZipStream Z = new GZipStream(MS, CompressionMode.Compress, true))
					Z.Write(Input, 0, Input.Length);
				return MS.ToArray();
			}
		}

		private static byte[] UnZip(byte[] Input)
		{
			using (MemoryStream Out = new MemoryStream())
			using (GZipStream Z = new GZipStream(new MemoryStream(Input), CompressionMode.Decompress))
			{
				Z.CopyTo(Out);
				return Out.ToArray();
			}
		}
		#endregion

		public override string ToString()
		{
			if (Type == VNWTypePacket.Answer) return iResponse + " " + Data;
			return Query + " " + Data;
		}
	}
}
