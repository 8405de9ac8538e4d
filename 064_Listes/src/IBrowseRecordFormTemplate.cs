using System;
using System.Windows.Forms;
using AvForm;

namespace Listes
{
    /// <summary>
    /// Fiche ouverte depuis une liste : création de sa fenêtre, chargement, suppression, et ce
    /// que la liste relit ensuite (référence active, validation).
    /// </summary>
    public interface IBrowseRecordFormTemplate
    {
        bool GetCanGetBack();
        void InitGetBack();
        void SetCanGetBack(bool Value);
        void SetAgainFlag(bool Value);
        void SetTitle(string Title);
        void SetBrowseContext(object Data);
        VForm CreateRecordWindow(Form Parent);
        VForm GetWindow();
        void LoadData(object Reference, bool Clone = false);
        void DeleteRecord(object[] reference, object[] Quarantaine, EventHandler WhenFinishCall);
        object GetActiveReference();
        bool GetIfRecordValidated();
        bool GetIfWantToBeRecalled();
    }

    /// <summary>
    /// Fenêtre qui contient une fiche.
    /// </summary>
    public interface IBrowseRecordFormTemplateContainer
    {
        IBrowseRecordFormTemplate GetContain();
    }
}
