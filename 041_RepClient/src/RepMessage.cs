/*
 * Wraps the packets of one replicator answer: the last packet carries the answer code and the
 * error text, and the packets before it form the payload. The payload can be read as packets, as
 * strings, as a text reader or as XML. The packet and string arrays are built on first access and
 * then reused. GetException maps answer codes to numbered UEG_Exception errors and attaches a
 * progress percentage to codes that report a long-running base operation.
 */
using System;
using System.IO;
using System.Xml;
using logger;
using NetworkLayer.Comm;
using RepClient.RepMessaging;

namespace RepClient
{
	public partial class RepMessage
	{
		public readonly RepProtocol AnswerCode;
		public readonly string StrErr="";
		public readonly string Notice;
		public readonly VNWPacket[] NativeResponse;

		// Indicateur que la réponse contient un message sensible à ne pas journaliser !
		public readonly bool bSensible;

		public RepMessage(VNWPacket[] Packets)
		{
			// An empty array is refused because the answer code is read from the last packet; a
			// null array fails on Length.
			if(Packets.Length<1) throw new ArgumentException();

			// Depuis 5.9.x, le code réponse est le dernier paquet
			NativeResponse = Packets;
			AnswerCode = (RepProtocol)Packets[Packets.Length-1].iResponse;

			bSensible=false;
			// A lone Notice packet gives the notice name, which is its query without the first
			// character and lower-cased, so "!Busy" gives "busy". Its data becomes StrErr, and
			// bSensible stays false.
			if(Packets.Length==1 && Packets[0].Type==VNWTypePacket.Notice)
			{
				Notice=Packets[0].Query.Substring(1).ToLower();
				StrErr=Packets[0].Data;
				return;
			}
			// On cherche une propriété sensible parmi les paquets de données ou la revnoi.
			for(int i=0; i<Packets.Length; i++)
			{
				// Any packet with the Sensible property marks the whole message as sensible; in
				// this path Notice stays null.
				if((Packets[i].Properties & VNWPropertiesPacket.Sensible) >0) bSensible=true;
				if(i==Packets.Length-1)
				{
					StrErr=Packets[i].Data;
				}
			}
		}

		VNWPacket[] _Cache_PacketDatas=null;
		public VNWPacket[] PacketDatas
		{
			get
			{
				// Built once from every packet except the last, so a one-packet answer yields an
				// empty array.
				if(_Cache_PacketDatas==null)
				{
					// On ne récupére pas la dernière réponse, qui contient le code
					int NbPaquets=NativeResponse.Length-1;
					_Cache_PacketDatas=new VNWPacket[NbPaquets];
					int i=0;
					foreach(VNWPacket Packet in NativeResponse)
					{
						if(i>=NbPaquets) break;
						_Cache_PacketDatas[i]=Packet;
						i++;
					}
				}
				return _Cache_PacketDatas;
			}
		}
		string[] _Cache_StringDatas=null;
		public string[] StringDatas
		{
			get
			{
				if(_Cache_StringDatas==null)
				{
					// On ne récupére pas la dernière réponse, qui contient le code
					int NbPaquets=NativeResponse.Length-1;
					_Cache_StringDatas=new string[NbPaquets];
					int i=0;
					foreach(VNWPacket Packet in NativeResponse)
					{
						if(i>=NbPaquets) break;
						_Cache_StringDatas[i]=Packet.Data;
						i++;
					}
				}
				return _Cache_StringDatas;
			}
		}

		private Exception FormatProgressionException(RepMessage Msg, int NoException)
		{
			// L'exception contient dans son champ POVariable, le pourcentage d'avancement pour pouvoir lancer une temporisation à ce moment là dans le module appelant (download, import)
				int NbProgression=0;
				// StrErr is read as comma-separated fields with the percentage second: "x,42"
				// gives 42, and a missing or non-numeric field leaves 0.
				string[] StrProgression=Msg.StrErr.Split(',');
				try { NbProgression=Convert.ToInt32(StrProgression[1]); } catch {}

				logger.UEG_Exception Exc=new logger.UEG_Exception(NoException, NbProgression);

				Exc.Data["Progression"]=NbProgression;
				return Exc;
		}

		public Exception GetException()
		{
			// Every case throws, so the method never returns normally; any code not listed falls
			// to a generic error that carries the code and StrErr.
			switch(AnswerCode)
			{
				case RepProtocol.NotInstalled: throw new UEG_Exception(0x02003B);
				case RepProtocol.ServiceBaseMaintenance: throw FormatProgressionException(this, 0x0200A0);
				case RepProtocol.ServiceDownloadingBase: throw FormatProgressionException(this, 0x0200B0);
				case RepProtocol.ServiceRestoringBase: throw FormatProgressionException(this, 0x02009F);
				case RepProtocol.ServiceUnpackBase: throw FormatProgressionException(this, 0x0200B1);
				case RepProtocol.ServiceUploadingBase: throw FormatProgressionException(this, 0x02009E);
				case RepProtocol.ServiceBaseUpdating: throw FormatProgressionException(this, 0x0200A4);
				case RepProtocol.ServiceBaseConversionError: throw new UEG_Exception(0x0200AF);
				case RepProtocol.ServiceBaseFatalError: throw new UEG_Exception(0x0200B6);
				default: throw new UEG_Exception(0x02003E, this.AnswerCode, this.StrErr);
			}
		}

		public StringReader GetContentsStringReader()
		{
			// Payload strings are joined in packet order with no separator.
			StringWriter sw = new StringWriter();
			foreach(string s in StringDatas)
			{
				sw.Write(s);
			}
			return new StringReader(sw.ToString());
		}

		public XmlNode GetContentsXml()
		{
			string s="";
			foreach(string str in StringDatas)
			{
				s+=str;
			}
			XmlDocument x = new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched during parsing.
			x.XmlResolver = null;
			// Wrapping the payload in a netanswer root lets several fragments parse as one
			// document; that wrapper element is returned.
			x.LoadXml("<netanswer>"+s+"</netanswer>");
			return x.ChildNodes[0];
		}

		public XmlDocument GetContentsXmlDocument()
		{
			string s="";
			foreach(string str in StringDatas)
			{
				s+=str;
			}
			XmlDocument x = new XmlDocument();
			x.XmlResolver = null;
			// Here the joined payload must itself be one well-formed document, or LoadXml throws
			// an XmlException.
			x.LoadXml(s);
			return x;
		}
		public XmlReader GetContentsXmlReader()
		{
			return new XmlNodeReader(GetContentsXmlDocument());
		}
	}
}
