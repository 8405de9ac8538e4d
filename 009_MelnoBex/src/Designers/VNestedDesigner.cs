/*
 * Design-time support for a component implementing ISupportNestedDesigner, which sends editing to
 * the inner control returned by GetNestedControl. Initialize must run first: it stores the cast
 * component, turns on design mode for the nested control under its own name, and fetches the
 * IDesignerHost that the other members use. Toolbox drops go to the nested control's designer, and
 * the outer surface refuses parenting, drag entry and lasso selection. The nested control's
 * children are reported as associated components.
 */
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace MelnoBex.Designers
{
	public class VNestedDesigner : ParentControlDesigner
	{
		private IDesignerHost designerHost;
		ISupportNestedDesigner _control_to_design;


		public override bool CanParent(Control control)
		{
            return false;
		}


		protected override IComponent[] CreateToolCore(ToolboxItem tool, int x, int y, int width, int height, bool hasLocation, bool hasSize)
		{
			 ParentControlDesigner nestedPanelDesigner = designerHost.GetDesigner(_control_to_design.GetNestedControl()) as ParentControlDesigner;
             ParentControlDesigner.InvokeCreateTool(nestedPanelDesigner, tool);

 			
			// Null is returned because the nested designer has already created the component
			// through InvokeCreateTool above.
			return null;
		}

		
		protected override Control GetParentForComponent(IComponent component)
		{
			return _control_to_design.GetNestedControl();
		}


		
		public override void Initialize(IComponent component)
		{
			base.Initialize(component);

			AutoResizeHandles = true;

			// A component that does not implement ISupportNestedDesigner makes this null, and the
			// next line then throws NullReferenceException.
			_control_to_design = component as ISupportNestedDesigner;
			
			Control nestedControl = _control_to_design.GetNestedControl();
			
			EnableDesignMode(nestedControl, nestedControl.Name);

			designerHost = 
				component.Site.GetService(typeof (IDesignerHost)) as IDesignerHost;
		}

		
		public override ControlDesigner InternalControlDesigner(int internalControlIndex)
		{
			// Index 0 is the only internal designer, which matches
			// NumberOfInternalControlDesigners returning 1.
			if (internalControlIndex == 0)
				return designerHost.GetDesigner(_control_to_design.GetNestedControl()) as ControlDesigner;
			else
				return null;
		}


		
		public override int NumberOfInternalControlDesigners()
		{
			return 1;
		}


		protected override void OnDragEnter(DragEventArgs de)
		{
			de.Effect = DragDropEffects.None;
		}


		protected override bool AllowControlLasso
		{
			get
			{
				return false;
			}
		}


		
		public override ICollection AssociatedComponents
		{
			get
			{
				List<Control> associatedComponents = new List<Control>();

				foreach (Control ctrl in _control_to_design.GetNestedControl().Controls)
				{
					associatedComponents.Add(ctrl);
				}

				return associatedComponents;
			}
		}
	}
}
