/*
 * Business object for the top-sales list: one topventeent header row identified by its date,
 * holding topvente child rows with a description, two info strings and a position. NewClass builds
 * the header table. When that table is constructed, it attaches the child table, calls SetLecture
 * with quarantaine 0 on both tables, and puts a delete of topventeent rows ahead of the generated
 * instructions. Callers fill an instance through AddTopVente and the date setter, or load one for
 * a given date with LoadFromTopVente.
 */
using System;
using System.Collections.Generic;
using RepMetier;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet.ParamsControl;
using RepCommon;
using TemplateObjet;

namespace norteRo.Metier.Autre
{
  public class MetierTopVente : CMetier
  {
    /// <summary>
    /// Root header table; it is null until NewClass has run, so the accessors below depend on that
    /// call.
    /// </summary>
    private TClassTable _TopVentes;

    public MetierTopVente()
    {
      // Client transaction, blocks of 50 instructions, strict replication and high priority set
      // how the base class replicates this object.
      TransactionClient = true;
      TailleBlockInstructions = 50;
      JobTypes = JobTypes.ReplicationStricte;
      RepPriorities = RepPriorities.PriorityHight;
    }

    protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
    {
      _TopVentes = new TClassTable(Parent, new Ref_TopVenteEnt(), ContexteCMetier);
      return new TClassTable[] { _TopVentes };
    }

    private class Ref_TopVenteEnt : TRefTable
    {
      public Ref_TopVenteEnt()
        : base("topventeent")
      {
        EvConstruction += (sender, e) =>
        {
          new TClassTables(e.Parent, new Ref_TopVente());
          e.Parent.SetLecture("quarantaine", 0);

          e.Parent.EvConstructionInstructions += (sender2, e2) =>
          {
            // Index 0 puts the delete first. Its condition "true" matches every topventeent row,
            // so saving replaces the existing header instead of adding one beside it.
            e2.Instructions.Insert(0, new InstructionDeleteWithCondition("topventeent", "true", false));
          };
        };
      }
    }

    private class Ref_TopVente : TRefTable
    {
      public Ref_TopVente()
        : base("topvente")
      {
        EvConstruction += (sender, e) =>
        {
          e.Parent.SetLecture("quarantaine", 0);
        };
      }
    }


    public DateTime GetTopVenteEntDate()
    {
      // The unboxing cast throws if the field does not hold a DateTime.
      return (DateTime)(_TopVentes["date"]);
    }
    


    public MagicNumber AddTopVente(string Description, string Info1, string Info2, Int32 Position)
    {
      // Values are trimmed and lowercased before they are stored, and a null argument throws on
      // Trim. The MagicNumber of the new row is returned.
      var top = _TopVentes.GetTables("topvente").AddNewClassTable();
      top["description"] = Description.Trim().ToLower();
      top["info1"] = Info1.Trim().ToLower();
      top["info2"] = Info2.Trim().ToLower();
      top["position"] = Position;
      return top.MagicNumber;
    }

    public void GetTopVenteEntDate(DateTime Date)
    {
      // Stores the header date, despite the method's name.
      _TopVentes["date"] = Date;
    }

    public static MetierTopVente LoadFromTopVente(ContexteMetier Contexte, DateTime Date)
    {
      MetierTopVente cvd = new MetierTopVente();
      // Loads the header whose date equals Date, as formatted by StringSQL.FormatSQLDate.
      cvd.Load(Contexte, new ChampWhere("topventeent", string.Format("topventeent.date = '{0}'", StringSQL.FormatSQLDate(Date)), "", ""));
      return cvd;
    }

    public override List<Int32> ListCheckData(IParamsValues IParamsValues)
    {
      // No data checks are made: an empty list is returned for any parameters.
      return new List<Int32>();
    }

  }
}
