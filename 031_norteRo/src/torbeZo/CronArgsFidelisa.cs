/*
 * Cron arguments for the Fidelisa task, serializable to XML: an optional reference date, a full
 * flag, a day count defaulting to 15, and a store list.
 */
using System;
using System.Collections.Generic;
using TemplateObjet;

namespace torbeZo
{
  public class CronArgsFidelisa : SerializableXml<CronArgsFidelisa>
  {
    public DateTime? DateRef;
    public bool Full;
    public Int32 NbJ = 15;
    public List<string> Magasins = new List<string>();
  }
}
