/*
 * Fills in missing coordinates for postal codes by geocoding them through the Google Maps XML
 * geocoding service. The cron task reads up to 2500 code_postal rows without usable lat/lng and
 * creates one GeoLocalisation per row. For each row it calls LocaliseVille, which builds the query
 * URL, fetches it with LocateQuery and parses the reply with ExtractLoc. A Localisation of 0/0
 * means "not located", whether it comes from empty input, a paused service or an unusable reply.
 * An OVER_QUERY_LIMIT reply sets a static timestamp that makes every instance skip requests until
 * a day has passed, and located rows become one batch of updates sent together with the log lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Globalization;
using norroZo.Utilitaire;
using System.Net.Cache;
using RepGestionSQL;
using RepCommon;
using TemplateObjet;
using LoadResources;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;

namespace norteRo.GeoLocalisation
{
  public class GeoLocalisation
  {
    /// <summary>
    /// Counts consecutive failed attempts in LocateQuery; it is reset to zero on success and when
    /// giving up.
    /// </summary>
    private int retries = 0;
    /// <summary>
    /// Holds the boxed DateTime of the last OVER_QUERY_LIMIT reply, or null; being static, the
    /// pause applies to every instance in the process.
    /// </summary>
    static private object overQueryLimitTime = null;
    /// <summary>
    /// The last exception caught by LocateQuery, rethrown once the retries run out.
    /// </summary>
    private Exception _LastException = null;

    #region donnees en entree
    public string cp = "";
    public string ville = "";
    public string nomPays = "";
    public string nomPaysCourt = "";
    #endregion donnees en entree


    public GeoLocalisation(string cp, string ville, string nomPays, string nomPaysCourt)
    {
      this.cp = cp;
      this.ville = ville;
      this.nomPays = nomPays;
      this.nomPaysCourt = nomPaysCourt;
    }



    public Localisation LocaliseVille()
    {
      // With neither postal code nor city there is nothing to search for, so a 0/0 result comes
      // back without any request.
      if (cp == "" && ville == "") return new Localisation();

      if (overQueryLimitTime != null)
      {
        // The elapsed ticks become a DateTime counted from 1 January of year one, so its Day stays
        // 1 until a full day has passed. For example, 3 hours after the limit gives Day 1 and the
        // call returns 0/0 at once, while 25 hours gives Day 2 and clears the pause.
        DateTime MaxTime = new DateTime(DateTime.Now.Ticks - ((DateTime)overQueryLimitTime).Ticks);
        if (MaxTime.Day > 1)
          overQueryLimitTime = null;
        else
          return new Localisation();
      }

      // For example, "75001", "Paris", "France", "FR" gives
      // address=75001+,Paris+France&region=FR&sensor=false&langage=FR.
      StringBuilder query = new StringBuilder("http://maps.google.com/maps/api/geocode/xml?address=");
      
      // Records whether a postal code was written, so a comma separates it from the city only when
      // both are present.
      bool addVirgule = false;
      if (cp != "")
      {
        addVirgule = true;
        query.Append(cp + "+");
      }
      if (ville != "")
      {
        if (addVirgule)
          query.Append(",");
        query.Append(ville + "+");
      }
      // The country name closes the address, and the short country code fills both the region and
      // langage parameters.
      query.Append(nomPays + "&region=" + nomPaysCourt + "&sensor=false&langage=" + nomPaysCourt);

      string response = LocateQuery(query.ToString());
      // An empty body counts as no result. Otherwise the XML is parsed, and a malformed body makes
      // LoadXml throw to the caller.
      return response == "" ? new Localisation() : ExtractLoc(response);
    }


    /// <summary>
    /// Fetches the URL and returns the body as UTF-8 text, retrying through recursion on any
    /// exception. Starting from retries 0, failures raise it to 1, 2, 3 and 4, and the fifth call
    /// sees 4 &gt; 3, resets the counter and rethrows, so at most four requests are made.
    /// </summary>
    private String LocateQuery(string query)
    {
      if (retries > 3) // Si une erreur se passe sur le globe, on s'arrete là !
      {
        retries = 0;
        // Resetting before the throw lets the instance start again from a clean count.
        throw _LastException;
      }
      HttpWebResponse resp = null;
      StreamReader readStream = null;
      try
      {
        // NoCacheNoStore forces a fresh request past any HTTP cache.
        HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(query);

        req.Method = "GET";
        req.CachePolicy = noCachePolicy;
        // The timeout is in milliseconds; when it expires the request throws and counts as a
        // failed attempt.
        req.Timeout = 2500;
        // A short pause before each request, retries included, spaces out calls to the service.
        System.Threading.Thread.Sleep(100);
        resp = (HttpWebResponse)req.GetResponse();
        Stream mystream = Stream.Null;
        mystream = resp.GetResponseStream();
        readStream = StreamReader.Null;
        readStream = new StreamReader(mystream, Encoding.UTF8);
        string response = readStream.ReadToEnd();
        retries = 0;
        return response;
      }
      catch (Exception ex)
      {
        _LastException = ex;
        retries++;
        // The retry runs inside the catch, so this attempt's finally block closes its reader and
        // response only after the nested calls return.
        return LocateQuery(query);
      }
      finally
      {
        if (readStream != null)
          readStream.Close();
        if (resp != null)
          resp.Close();
      }
    }

    /// <summary>
    /// Returns true when a GET to the Maps home page gets any response within 3 seconds. Any
    /// exception, including the WebException raised for error status codes, gives false.
    /// </summary>
    public static bool CheckConnexionMaps()
    {
      bool result = true;
      HttpWebResponse resp = null;
      try
      {
        HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://maps.google.fr/");

        req.Method = "GET";
        req.CachePolicy = noCachePolicy;
        req.Timeout = 3000;
        resp = (HttpWebResponse)req.GetResponse();
      }
      catch
      {
        result = false;
      }
      finally
      {
        if (resp != null)
          resp.Close();
      }
      return result;
    }

    /// <summary>
    /// Only status OK reads coordinates. They come from the first location element, whose first two
    /// children are parsed as latitude then longitude with invariant culture, so "48.85" parses
    /// with a dot whatever the machine's locale.
    /// </summary>
    private Localisation ExtractLoc(String webResponse)
    {
      Localisation loc = new Localisation();
      XmlDocument xmldoc = new XmlDocument();
      xmldoc.LoadXml(webResponse);
      XmlNodeList status = xmldoc.GetElementsByTagName("status");
      string sstatus = "";

      // If several status elements exist, the text of the last one wins.
      foreach (XmlNode s in status)
        sstatus = s.InnerText;

      if (sstatus == "OK")
      {
        XmlNodeList latList = xmldoc.GetElementsByTagName("location");
        if (latList.Count > 0)
        {
          XmlNode latLocation = latList[0];

          try
          {
            loc.lat = decimal.Parse(latLocation.ChildNodes[0].InnerText, CultureInfo.InvariantCulture);
            loc.lng = decimal.Parse(latLocation.ChildNodes[1].InnerText, CultureInfo.InvariantCulture);
          }
          catch (Exception)
          {
            // A missing child or an unparsable number falls back to 0/0, the not-located value.
            loc.lat = 0;
            loc.lng = 0;
          }
        }
      }
      else if (sstatus == "OVER_QUERY_LIMIT")
      {
        // Setting retries to 3 means one more failure on this instance stops retrying, and the
        // static timestamp pauses every later LocaliseVille call.
        retries = 3;
        overQueryLimitTime = DateTime.Now;
      }
      return loc;
    }
  }

  /// <summary>
  /// Geocoding result; lat and lng both 0 means the place was not located.
  /// </summary>
  public class Localisation
  {
    public decimal lat = 0;
    public decimal lng = 0;
  }




  /// <summary>
  /// Tâche cron de localisation des codes postaux
  /// </summary>
  class TacheCronCoordonnees : norroZo.Utilitaire.CronTache
  {
    /// <summary>
    /// Runs in three phases: reading the candidate rows, geocoding each one, then submitting the
    /// updates and the log together.
    /// </summary>
    protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
    {
      OutArgs.IsError = false;

      List<villeALocaliser> villes = new List<villeALocaliser>();
      // Selects rows where either coordinate is null or zero, capped at 2500 per run. The LEFT
      // JOIN keeps postal codes with no matching country, which then have a null pays and codeiso.
      string defSQLPos = "SELECT cp.no_code_postal, cp.code_poste, cp.ville, p.pays, p.codeiso FROM code_postal AS cp LEFT JOIN pays AS p ON (cp.no_pays=p.no_pays) " +
          " WHERE cp.lat IS NULL OR cp.lat = 0 OR cp.lng IS NULL OR cp.lng = 0 LIMIT 2500";

      SQLDirectReader SqlReader = new SQLDirectReader(ctx.Pool, defSQLPos);
      SqlReader.DatasTraitment += (SQLDirectReader Reader, SQLReaderResult SqlDataResult) =>
      {
        while (SqlDataResult.DataReader.Read())
        {
          villeALocaliser loc = new villeALocaliser();
          loc.no_code_postal = SqlDataResult.DataReader.GetString(0);
          loc.code_postal = SqlDataResult.DataReader.GetString(1);
          loc.ville = SqlDataResult.DataReader.GetString(2);
          // Null country columns become empty strings, while GetString on the first three columns
          // expects them to be non-null.
          loc.pays = SqlDataResult.DataReader.IsDBNull(3) ? "" : SqlDataResult.DataReader.GetString(3);
          string iso = SqlDataResult.DataReader.IsDBNull(4) ? "" : SqlDataResult.DataReader.GetString(4);
          // Keeps the last two characters of codeiso; a code shorter than two characters leaves
          // isoPays as the empty string.
          if (iso.Length >= 2)
            loc.isoPays = iso.Substring(iso.Length - 2, 2);
          villes.Add(loc);
        }
      };

      // The handler above fills villes during Execute, so the list is complete only after this
      // call.
      SqlReader.Execute(ctx.ProgressTraitment);

      Instructions instructions = new Instructions();
      LogWriter lw = new LogWriter(LoadPack.Translate("Résultat de traitement"), TypeLogApplicatif.ReplicationsClientMods, ctx.Pool.BaseSchema);

      StringBuilder sb = new StringBuilder();
      sb.Append("Localisation des villes : ");

      foreach (villeALocaliser ville in villes)
      {
        GeoLocalisation geo = new GeoLocalisation(ville.code_postal, ville.ville, ville.pays, ville.isoPays);
        Localisation loc = null;

        // Any exception, including the one rethrown after the retries, is logged and the city is
        // skipped.
        try
        {
          loc = geo.LocaliseVille();
        }
        catch (System.Exception exc)
        {
          lw.Add(LoadResources.LoadPack.StringFormat("Erreur lors de la localisation de la ville '{0} : {1}'", ville.ville, exc.Message));
          ctx.Logs.Warning(exc, "Erreur lors de la localisation de la ville '{0}'", ville.ville);
          continue;
        }

        // 0/0 covers every not-found case. Because the query selects rows with lat or lng equal to
        // 0, these rows come back on the next run.
        if (loc.lng == 0 && loc.lat == 0)
        {
          lw.Add(LoadResources.LoadPack.StringFormat("La ville {0} - {1} n'a pas pu être localisée ! Vous devriez vérifier l'orthographe de la ville et son code postal !",
            ville.ville, ville.code_postal));
        }
        else
        {
          Fields fields = new Fields();
          fields.Add(new Field("lat", loc.lat));
          fields.Add(new Field("lng", loc.lng));
          InstructionUpdate instruction = new InstructionUpdate("code_postal", fields, ville.no_code_postal);
          // on log pas dans le fichier, ça dépasse
          sb.Append(ville.ville + " - " + ville.code_postal + ", ");
          instructions.Add(instruction);
        }
      }
      // un seul log
      lw.Add(sb.Remove(sb.Length - 2, 2).ToString(), Typeligne.Information);

      // The log lines are submitted only inside this operation, so they are written only when at
      // least one city received coordinates, together with the updates in one server-side
      // operation.
      if (instructions.Count > 0)
      {
        Operation operation = new Operation();
        operation.Instructions.Add(instructions);
        operation.Instructions.Add(lw.InstructionsWrite());
        operation.TraitementOperation(ctx, null, RepJob.OperationWay.Serveur);
      }
      OutArgs.Message = "";
    }
  }

  /// <summary>
  /// One row read from code_postal: its key, postal code, city, country name and two-letter country
  /// code.
  /// </summary>
  public class villeALocaliser
  {
    public string no_code_postal = "";
    public string code_postal = "";
    public string ville = "";
    public string pays = "";
    public string isoPays = "";
  }
}
