/*
 * Builds a fixed list of eight views in navigation order, so each view's position in the list is
 * its index. The lookups map between a view's ViewID and that index or view object.
 */
using System.Collections;

namespace Galvira.LanteNo
{
	/// <summary>
	/// LanteNo UI definition.
	/// </summary>
	internal class LanteNoViews
	{
		private ArrayList		m_vViews;

		internal LanteNoViews ()
		{
			m_vViews = new ArrayList ();
			
			m_vViews.Add (new ViewHome ());
			m_vViews.Add (new ViewAcct ());
			m_vViews.Add (new ViewPayments ());
			m_vViews.Add (new ViewStandingOrders ());
			m_vViews.Add (new ViewTanLists ());
			m_vViews.Add (new ViewPayees ());
			m_vViews.Add (new ViewContacts ());
			m_vViews.Add (new ViewOutbox ());
		}

		/// <summary>
		/// Returns the list itself, so a caller that changes it changes the order every lookup
		/// uses.
		/// </summary>
		internal IList Views {
			get {
				return m_vViews;
			}
		}

		internal ViewBase GetView (ViewID nViewID)
		{
			for (int i = 0; i < m_vViews.Count; i++) {
				ViewBase aView = (ViewBase) m_vViews [i];
				if (aView.ViewID == nViewID) {
					return aView;
				}
			}
			// Null when no view has that ID.
			return null;
		}
		
		internal int GetViewIndex (ViewID nViewID)
		{
			for (int i = 0; i < m_vViews.Count; i++) {
				ViewBase aView = (ViewBase) m_vViews [i];
				if (aView.ViewID == nViewID) {
					return i;
				}
			}
			return -1; // no such view
		}

		/// <summary>
		/// An index outside 0 to Count-1 makes the ArrayList indexer throw.
		/// </summary>
		internal ViewID GetViewID (int nViewIndex)
		{
			ViewBase aView = (ViewBase) m_vViews [nViewIndex];
			return aView.ViewID;
		}
	}
}
