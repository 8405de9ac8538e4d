/*
 * Base classes for PrestaShop web-service resources. PrestaShopRestObject handles the HTTP side:
 * resource URLs, listing IDs, load, create, update, delete, existence checks and paged listing. It
 * leaves the conversion between a stream and fields to the abstract OnLoading, OnStoring and
 * OnForEach. PrestaShopXmlRestObject implements those with XML: it maps child elements onto
 * attributed properties and keeps unmapped elements so they are written back unchanged. The shared
 * state is the current ID, where null or empty means not yet created, plus a loaded flag that
 * Update requires.
 */
using LoadResources;
using NetworkLayer.Utilitaires;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using TemplateObjet;

namespace sydaZo.PrestaShop.Objects
{
	public abstract class PrestaShopRestObject
	{
		#region properties
		public readonly PrestaShopWebService WebService;
		#endregion

		public abstract string OutsideType { get; }

		public PrestaShopRestObject(PrestaShopWebService webService)
		{
			WebService = webService;
		}

		public bool IsOnCreation { get { return _PrestaShopID == null || _PrestaShopID == ""; } }

		public string ID { get { return _PrestaShopID; } }
		internal void __SetPrestaShopID(string id) { _PrestaShopID = id; }
		string _PrestaShopID;

		/// <summary>
		/// Update refuses to run unless this is set; a successful Load, Store's creation path and
		/// ForEach set it.
		/// </summary>
		bool _Loaded;

		/// <summary>
		/// Nothing is inserted between the configured URL and OutsideType, so that URL is expected
		/// to end with "/". With ID "7" and OutsideType "taxes" this gives "&lt;URL&gt;taxes/7/".
		/// With rootURL set, or with no ID at all, it gives "&lt;URL&gt;taxes/".
		/// </summary>
		protected virtual string GetResourceURL(string prestaShopID = null, bool rootURL = false)
		{
			if (prestaShopID == null) prestaShopID = _PrestaShopID;

			var sb = new StringBuilder();
			sb.Append(WebService.Configuration._SpecificConfig.URL);
			sb.Append(OutsideType);
			sb.Append("/");
			if (!rootURL && prestaShopID != null) { sb.Append(prestaShopID); sb.Append("/"); }
			return sb.ToString();
		}

		/// <summary>
		/// Lists matching IDs without loading any records. It requests the collection URL with the
		/// filter text after "?" and collects the id attribute of each element. Empty ids are
		/// skipped, and web errors are wrapped in PrestaShopException.
		/// </summary>
		public List<string> QueryID(params IFilter[] filters)
		{
			var toReturn = new List<string>();
			var webClient = WebService.GetWebClient();
			var query = new StringBuilder();
			query.Append(GetResourceURL(null, rootURL: true));
			query.Append("?");
			// Each non-null filter appends its own query text; a null array and null entries are
			// skipped.
			if (filters != null) foreach (var f in filters) if (f != null) f.CompleteQuery(query);

			try
			{
				using (var tmpStream = WebService.CopyAndCloseToTmpStream(webClient.OpenRead(query.ToString())))
				{
					var settings = new XmlReaderSettings();
					settings.IgnoreWhitespace = true;
					settings.IgnoreComments = true;
					using (var xr = XmlReader.Create(tmpStream, settings))
					{
						WebService.ReadHeader(xr, tmpStream);
						WebService.SkipToNextXmlElement(xr);
						// Runs until the reader reaches the end of input (NodeType None). Elements
						// are advanced by SkipToNextXmlElement and any other node by Read.
						while (xr.NodeType != XmlNodeType.None)
						{
							if (xr.NodeType == XmlNodeType.Element)
							{
								if (xr.MoveToAttribute("id"))
								{
									var id = xr.Value;
									if (id != null && id != "") toReturn.Add(id);
								}
								WebService.SkipToNextXmlElement(xr);
							}
							else if (!xr.Read()) break;
						}
					}
				}
			}
			catch (WebException ex) { throw new PrestaShopException(ex, this); }
			return toReturn;
		}

		/// <summary>
		/// The ID is stored and the loaded flag cleared before the request. A 404 therefore returns
		/// false with the new ID kept but the object unloaded. Any other web error is wrapped in
		/// PrestaShopException.
		/// </summary>
		public bool Load(string prestaShopID)
		{
			this._PrestaShopID = prestaShopID;
			this._Loaded = false;
			var webClient = WebService.GetWebClient();

			try
			{
				var wr = webClient.GetWebRequest(GetResourceURL());
				using (var wresp = wr.GetResponse())
				{
					using (var tmpStream = WebService.CopyAndCloseToTmpStream(wresp.GetResponseStream()))
					{
						OnLoading(tmpStream);
					}
				}
				this._Loaded = true;
			}
			catch (WebException ex) { if ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound) return false; throw new PrestaShopException(ex, this); }
			return _Loaded;
		}

		protected abstract void OnLoading(Stream dataStream);

		/// <summary>
		/// The response to the creation is parsed by OnLoading, which sets the ID from the returned
		/// id element; that ID is then logged and returned. The logged size uses integer division,
		/// so 1500 bytes shows as 1ko.
		/// </summary>
		public virtual string Create()
		{
			if (WebService.Version >= new Version(1, 6, 0, 6))
			{
				using (var mstream = new MemoryStream())
				{
					this.OnStoring(mstream);
					mstream.Flush(); WebService._Ctx.Logs.Info(string.Format("Création de {0} ({1}ko)", this.ToString(), mstream.Length / 1024));
					// OnStoring left the position at the end, so without this rewind CopyTo would
					// send an empty body.
					mstream.Seek(0, SeekOrigin.Begin);

					var webClient = WebService.GetWebClient();

					try
					{
						// A new object has no ID, so this resolves to the collection URL.
						var req = webClient.GetWebRequest(GetResourceURL(null, false));
						req.Method = "POST";
						using (var stream = req.GetRequestStream()) mstream.CopyTo(stream);
						using (var wres = req.GetResponse())
						{
							using (var resStream = WebService.CopyAndCloseToTmpStream(wres.GetResponseStream()))
							{
								this.OnLoading(resStream);
							}
						}
					}
					catch (WebException ex) { throw new PrestaShopException(ex, this); }
				}
			}
			else
			{
				var nvc = new System.Collections.Specialized.NameValueCollection();
				long totalSize = 0;
				using (var mstream = new MemoryStream())
				{
					this.OnStoring(mstream);
					mstream.Flush();
					totalSize += mstream.Length;
					nvc.Add("xml", Encoding.UTF8.GetString(mstream.ToArray()));
				}

				WebService._Ctx.Logs.Info(string.Format("Création de {0} ({1}ko)", this.ToString(), totalSize / 1024));
				var webClient = WebService.GetWebClient();

				try
				{
					using (var resStream = new MemoryStream(webClient.UploadValues(GetResourceURL(null, false), nvc)))
					{
						this.OnLoading(resStream);
					}
				}
				catch (WebException ex) { throw new PrestaShopException(ex, this); }
			}

			WebService._Ctx.Logs.Info(string.Format("  => ID prestashop PS#{0}", this._PrestaShopID));
			return this._PrestaShopID;
		}

		/// <summary>
		/// Issues a HEAD request and leaves this object's own ID untouched. A null argument falls
		/// back to the current ID. A 404 gives false; any other web error is wrapped.
		/// </summary>
		public virtual bool Exists(string ID)
		{
			var webClient = WebService.GetWebClient();
			try { webClient.Head(GetResourceURL(ID)).Dispose(); return true; }
			catch (WebException ex) { if ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound) return false; throw new PrestaShopException(ex, this); }
		}

		public virtual void Update()
		{
			if (!_Loaded) throw new LException("Vous devez charger la ressource avant de la modifier !");

			using (var mstream = new MemoryStream())
			{
				// OnStoring returns true only if some written property reports HasBeenModified.
				// When nothing changed, no PUT is sent at all.
				var isFull = this.OnStoring(mstream);
				if (!isFull) return;
				mstream.Flush();
				WebService._Ctx.Logs.Info(string.Format("Mise à jour de {0} / PS#{1} ({2}ko)", this.ToString(), this.ID, mstream.Length / 1024));
				mstream.Seek(0, SeekOrigin.Begin);
				var webClient = WebService.GetWebClient();

				try
				{
					var req = webClient.GetWebRequest(GetResourceURL(null, false));
					req.Method = "PUT";
					using (var stream = req.GetRequestStream()) mstream.CopyTo(stream);
					using (var wres = req.GetResponse())
					{
						using (var resStream = WebService.CopyAndCloseToTmpStream(wres.GetResponseStream()))
						{
							// The server's reply is parsed back into this object, so values the
							// server adjusts become visible after the update.
							this.OnLoading(resStream);
						}
					}
				}
				catch (WebException ex) { throw new PrestaShopException(ex, this); }
			}
		}

		protected abstract bool OnStoring(Stream outStream);

		public virtual string Store()
		{
			// After a successful Create the object counts as loaded, so a second Store goes
			// through Update (PUT) rather than creating a duplicate.
			if (IsOnCreation) { _PrestaShopID = Create(); _Loaded = true; }
			else Update();

			return _PrestaShopID;
		}

		public virtual void Delete()
		{
			// An object that was never created has nothing to delete on the server. A deleted
			// object keeps its ID.
			if (IsOnCreation) return;
			var webClient = WebService.GetWebClient();

			try
			{
				WebService._Ctx.Logs.Info(string.Format("Effacement de {0}", this.ToString()));
				webClient.UploadString(GetResourceURL(null, false), "DELETE", "");
			}
			catch (WebException ex) { throw new PrestaShopException(ex, this); }
		}

		/// <summary>
		/// Downloads a full listing into a temporary stream, rewinds it and returns it; the caller
		/// owns and disposes it. Example: sorts "name_ASC,id_ASC", limitStart 2000 and countMax
		/// 1000 give
		/// "?display=full&amp;&lt;filters&gt;&amp;sort=[name_ASC,id_ASC]&amp;limit=2000,1000".
		/// </summary>
		public Stream PrepareForEach(IEnumerable<IFilter> filters = null, string sorts = null, bool stepLoading = false, int limitStart = 0, int countMax = 0)
		{
			using (WebService._Ctx.Logs.Do("Téléchargement «{0}» depuis PrestaShop", ToString()))
			{
				if (stepLoading) WebService._Ctx.Logs.DoStep("Attente prestashop");
				// Clearing the ID makes the URL below the collection URL even though rootURL is
				// false.
				__SetPrestaShopID(null);
				var webClient = WebService.GetWebClient();
				var query = new StringBuilder();
				query.Append(GetResourceURL(null, rootURL: false));
				query.Append("?display=full&");
				if (filters != null) foreach (var f in filters) if (f != null) f.CompleteQuery(query);
				if (sorts != null) { query.Append("&sort=["); query.Append(sorts); query.Append("]"); }
				if (limitStart >= 0 && countMax > 0) query.AppendFormat("&limit={0},{1}", limitStart, countMax);

				var workOnStream = TmpStream.CreateWithMb(10);

				try
				{
					using (var rdstream = webClient.OpenRead(query.ToString()))
					{
						// Reads in 64 KB chunks so the running total in KB can be logged after
						// each chunk.
						if (stepLoading)
						{
							var buffer = new byte[0x10000];
							int readed = 1;
							long totalReaded = 0;
							while (readed > 0)
							{
								readed = rdstream.Read(buffer, 0, buffer.Length);
								if (readed > 0)
								{
									totalReaded += readed;
									WebService._Ctx.Logs.DoStep("{0}ko", totalReaded / 1024);
									workOnStream.Write(buffer, 0, readed);
								}
							}
						}
						else rdstream.CopyTo(workOnStream);
					}
				}
				catch (WebException ex) { throw new PrestaShopException(ex, this); }
				workOnStream.Flush();
				workOnStream.Seek(0, SeekOrigin.Begin);
				return workOnStream;
			}
		}

		/// <summary>
		/// When countMax is positive, a single request is made. Otherwise records are fetched in
		/// pages of 1000 until a page returns fewer. With 2500 records, the pages start at 0, 1000
		/// and 2000, return 1000, 1000 and 500, and the loop stops. With exactly 2000, a third
		/// request returns 0.
		/// </summary>
		public void ForEach(ThreadStart callback, IEnumerable<IFilter> filters = null, string sorts = null, bool stepLoading = false, int limitStart = 0, int countMax = 0)
		{
			if (countMax > 0) using (var stream = PrepareForEach(filters, sorts, stepLoading, limitStart, countMax)) { ForEach(stream, callback); }
			else
			{
				const int nPerLoop = 1000;
				var loaded = nPerLoop;
				var wLS = limitStart;
				// An ID sort is forced so pages are stable between requests; a given sort list
				// gets ",id_ASC" appended before the brackets are added.
				if (sorts == null) sorts = "id_ASC"; else sorts = sorts + ",id_ASC";
				while (loaded == nPerLoop)
				{
					using (var stream = PrepareForEach(filters, sorts, stepLoading, wLS, nPerLoop)) { loaded = ForEach(stream, callback); wLS += loaded; }
				}
			}
		}

		/// <summary>
		/// Marking the object loaded lets the callback call Update on the record currently imported
		/// into this instance. The returned count drives the paging loop above.
		/// </summary>
		public int ForEach(Stream workOnStream, ThreadStart callback)
		{
			_Loaded = true;
			return OnForEach(workOnStream, callback);
		}

		/// <summary>
		/// Must return the number of records passed to the callback, because paging stops when a
		/// page returns fewer than 1000.
		/// </summary>
		protected abstract int OnForEach(Stream inStream, ThreadStart callback);
	}

	public abstract class PrestaShopXmlRestObject : PrestaShopRestObject
	{
		public abstract string PrestaShopNodeName { get; }

		public PrestaShopXmlRestObject(PrestaShopWebService webService) : base(webService) { }

		protected virtual void OnBeforeExporting() { }

		/// <summary>
		/// Writes the node element, then the id when the object has one, then every non-read-only
		/// mapped property, then the unmapped elements kept from the last import. Returns true if
		/// any written property reports a modification.
		/// </summary>
		public bool ExportToXml(XmlWriter xmlWriter)
		{
			OnBeforeExporting();
			var isModified = false;

			var pMegaCache = Objects.PrestaShopMegaCache.GetProperties(this.GetType(), WebService.Version);
			var props = pMegaCache.Properties;

			xmlWriter.WriteStartElement(this.PrestaShopNodeName);

			//If object is loaded
			if (ID != null && ID != "") xmlWriter.WriteElementString("id", ID);

			foreach (var prop in props.Values)
			{
				var pValue = prop.PropInfos.GetValue(this, null) as PrestaShopBaseType;
				if (prop.Attributes.ReadOnly) continue;
				xmlWriter.WriteStartElement(prop.Attributes.Name);
				pValue.WriteTo(WebService, prop.Attributes, xmlWriter);
				xmlWriter.WriteEndElement();
				isModified |= pValue.HasBeenModified;
			}

			if (_UntouchedProperties != null) foreach (var up in _UntouchedProperties)
				{
					xmlWriter.WriteStartElement(up.Name);
					// WriteRaw emits the stored inner XML as it is, without escaping, so elements
					// this class does not map go back unchanged.
					xmlWriter.WriteRaw(up.Value);
					xmlWriter.WriteEndElement();
				}

			xmlWriter.WriteEndElement();
			return isModified;
		}

		/// <summary>
		/// The resource element is wrapped in a &lt;prestashop&gt; root. The returned flag is what
		/// lets Update skip unchanged objects.
		/// </summary>
		protected override bool OnStoring(Stream outStream)
		{
			var hasChange = false;
			var settings = WebService.GetDefaultXmlWriterSettings();

			using (var xmlWriter = XmlWriter.Create(outStream, settings))
			{
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("prestashop");
				hasChange |= ExportToXml(xmlWriter);
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
			}
			return hasChange;
		}

		/// <summary>
		/// Looks up each child element's lower-cased local name: "id" sets the ID, a mapped
		/// property loads its value, and anything else is kept unless it is listed in
		/// PropertiesToClean. Properties with no matching child keep the value they already had,
		/// including one left from a previous ForEach record.
		/// </summary>
		public virtual void ImportFromXml(System.Xml.XmlNode loadingNode)
		{
			var pMegaCache = Objects.PrestaShopMegaCache.GetProperties(this.GetType(), WebService.Version);
			var props = pMegaCache.Properties;
			var toClean = pMegaCache.PropertiesToClean;
			// Reset on each import so that unmapped elements from earlier records do not build up
			// across a ForEach loop.
			_UntouchedProperties = null;

			foreach (XmlNode child in loadingNode.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.Element) continue;
				var name = child.LocalName.ToLower();
				if (name == "id") { __SetPrestaShopID(child.InnerText); continue; }

				PrestaShopProperty property;
				if (props.TryGetValue(name, out property))
				{
					var pValue = property.PropInfos.GetValue(this, null) as PrestaShopBaseType;
					if (pValue != null) pValue.LoadFrom(WebService, property.Attributes, child);
				}
				else
				{
					if (toClean.Contains(name)) continue;
					if (_UntouchedProperties == null) _UntouchedProperties = new List<NotCompatibleProperty>();
					// The original-case name and the inner XML are kept so that ExportToXml can
					// write them back verbatim.
					_UntouchedProperties.Add(new NotCompatibleProperty(child.LocalName, child.InnerXml));
				}
			}
		}

		protected override void OnLoading(Stream dataStream)
		{
			var settings = new XmlReaderSettings();
			settings.IgnoreComments = true;
			settings.IgnoreWhitespace = true;

			using (var xmlReader = XmlReader.Create(dataStream, settings))
			{
				WebService.ReadHeader(xmlReader, dataStream);
				var xmlDoc = new XmlDocument();
				// The node at which ReadHeader leaves the reader is imported as the resource.
				ImportFromXml(xmlDoc.ReadNode(xmlReader));
			}
		}

		/// <summary>
		/// Clears the ID, then steps into the collection wrapper when the reader sits on it. For
		/// taxes, for example, the wrapper is &lt;taxes&gt;, matched case-insensitively. Each
		/// sibling element is then imported into this instance before the callback runs. ReadNode
		/// moves past the element, and the loop stops at the first non-element, such as the
		/// wrapper's end tag.
		/// </summary>
		protected override int OnForEach(Stream inStream, ThreadStart callback)
		{
			var settings = new XmlReaderSettings();
			settings.IgnoreWhitespace = true;
			settings.IgnoreComments = true;
			var loaded = 0;
			__SetPrestaShopID(null);
			using (var xmlReader = XmlReader.Create(inStream, settings))
			{
				WebService.ReadHeader(xmlReader, inStream);

				if (xmlReader.LocalName.ToLower() == OutsideType.ToLower())
					WebService.SkipToNextXmlElement(xmlReader);
				var xmlDoc = new XmlDocument();

				while (xmlReader.NodeType == XmlNodeType.Element)
				{
					ImportFromXml(xmlDoc.ReadNode(xmlReader));
					callback();
					loaded++;
				}
			}
			return loaded;
		}

		/// <summary>
		/// Holds one element this class does not map: its name and its inner XML.
		/// </summary>
		class NotCompatibleProperty { public string Name; public string Value; public NotCompatibleProperty(string name, string value) { Name = name; Value = value; } }
		List<NotCompatibleProperty> _UntouchedProperties;
	}
}
