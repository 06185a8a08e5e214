/*
 * Declares what a page-level state manager must offer over an EcoSpace. It reads and writes column
 * values by table name or element handle and row, and reports session-held insert and delete
 * counts. It also covers undo, apply, refresh and scroll hooks, and switching the space on or off.
 */
namespace Elrevia.Data.Web.Eco
{
    using Elrevia.Data.Web;
    using Elrevia.Eco.Handles;
    using Elrevia.Eco.Interfaces;
    using System;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Web;
    using System.Web.UI;
    using System.Windows.Forms;

    public interface IEcoPageStateManager
    {
        int CheckParentRow(EcoPageStateManager manager, ElementHandle handle, string DataMember, int iParentRow);
        /// <summary>
        /// Both overloads return the value untyped as object and report its type through DataType;
        /// one finds the column by table name, the other by element handle.
        /// </summary>
        object GetColumnValue(Page page, string TableName, string ColumnName, int iRow, out Type DataType);
        object GetColumnValue(Page page, ElementHandle h, string ColumnName, int iRow, out Type DataType);
        /// <summary>
        /// Takes a row bound, iToRow, alongside the table name, like GetInsertCountFromSession.
        /// </summary>
        int GetDeleteCountFromSession(Page page, string TableName, int iToRow);
        EcoSpace GetEcoSpace(Page page);
        object GetEcoObject(ElementHandle handle, int index);
        int GetInsertCountFromSession(Page page, string TableName, int iToRow);
        object GetTableOrView(Page page, string TableName, bool bLimitChildRows, bool DontUseCache, bool ForeignKeyCheck);
        bool HasAutoApplyEvent();
        int IndexOfEcoDataMember(Page page, string DataMember);
        bool IsDetailObject(ElementHandle handle, bool Reset);
        void DoOnApplyChanges(Page page);
        void DoOnRefresh(Page page);
        void DoOnScroll(string TableName, int currentRow, int priorRow);
        PropertyDescriptorCollection GetPropertyDescriptors(object o);
        int GetPhysicalRowCount(Page page, ElementHandle handle);
        void RemoveLastChange(Page page);
        void SetEcoSpaceActive(Page page, bool value);
        void SetColumnValue(Page page, ElementHandle handle, int iRow, PropertyDescriptor pd, string value);
        /// <summary>
        /// StartUndoBlock, UndoLatestChange and UndoAllChanges each take an element handle.
        /// </summary>
        void StartUndoBlock(ElementHandle handle);
        void UndoAllChanges(Page page, ElementHandle handle);
        void UndoLatestChange(Page page, ElementHandle handle);
        void UpdateDatabase(Page page);
    }
}
