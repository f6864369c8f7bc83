/*
 * Tests the Gosub UI and platform helpers. GosubForm.Validate checks its items, and GosubFormItem
 * handles text and drop-down choices. GosubListView's key and tap handling is observed through a
 * subclass that counts its overridden notifications. Registry-backed helpers are checked for
 * application settings and owner data. The registry tests write under HKEY_CURRENT_USER and
 * restore or delete what they touched in finally blocks.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Galvira.Gosub;
using Microsoft.Win32;
using Xunit;

namespace GalviraTests
{
	public class GosubTests
	{
		/// <summary>
		/// The overrides replace the base event raising with counters, so a test sees how often
		/// each notification fires. HandleCellClick is copied into e.Handled to decide whether a
		/// tap may go on to activate the row.
		/// </summary>
		private class CountingListView : GosubListView
		{
			public int Changed, Activated, CellClicks;
			public bool HandleCellClick;

			/// <summary>
			/// Key and Tap call the protected handlers directly, as real input would, without
			/// needing a visible window.
			/// </summary>
			public void Key(Keys nKey) { OnKeyDown(new KeyEventArgs(nKey)); }
			public void Tap(int nX, int nY) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, nX, nY, 0)); }

			protected override void OnSelectedIndexChanged(EventArgs e) { Changed++; }
			protected override void OnItemActivate(EventArgs e) { Activated++; }
			protected override void OnCellClick(CellClickEventArgs e) { CellClicks++; e.Handled = HandleCellClick; }
		}

		/// <summary>
		/// Gives every item the same label and adds it to the form, so Validate includes it.
		/// </summary>
		private static GosubFormItem _Item(GosubForm aForm, GosubFormItemType nType)
		{
			GosubFormItem aItem = new GosubFormItem();
			aItem.Label = "Item:";
			aItem.ItemType = nType;
			aForm.AddItem(aItem);
			return aItem;
		}

		[Fact]
		public void FormValidateRefusesMissingTooLongForeignCharAndDateOutOfRange()
		{
			using (GosubForm aForm = new GosubForm())
			{
				GosubFormItem aName = _Item(aForm, GosubFormItemType.Edit);
				aName.Mandatory = true;
				aName.MaxLength = 5;
				GosubFormItem aBankCode = _Item(aForm, GosubFormItemType.Text);
				aBankCode.Charset = "0123456789";
				GosubFormItem aDate = _Item(aForm, GosubFormItemType.Date);
				aDate.MinDate = new DateTime(2024, 1, 10);
				aDate.MaxDate = new DateTime(2024, 1, 20);

				// Validate returns the failing item, or null once all pass. The empty mandatory
				// name fails first; "Abcdef" then fails for having 6 characters against MaxLength
				// 5.
				Assert.Same(aName, aForm.Validate());
				aName.Text = "Abcdef";
				Assert.Same(aName, aForm.Validate());
				aName.Text = "Abc";
				aBankCode.Text = "1234x";
				// 'x' is outside the item's Charset.
				Assert.Same(aBankCode, aForm.Validate());
				aBankCode.Text = "12345";
				// 21 and 9 January lie just outside 10–20 January. The 20th passes, so both ends
				// of the range are inclusive.
				aDate.SetDate(new DateTime(2024, 1, 21));
				Assert.Same(aDate, aForm.Validate());
				aDate.SetDate(new DateTime(2024, 1, 9));
				Assert.Same(aDate, aForm.Validate());
				aDate.SetDate(new DateTime(2024, 1, 20));
				Assert.Null(aForm.Validate());

				// A disabled item is not checked; an amount keeps to its decimal places.
				aName.Text = null;
				// Clearing the mandatory name would fail, unless the disabled item is skipped.
				aName.Enabled = false;
				GosubFormItem aAmount = _Item(aForm, GosubFormItemType.Amount);
				aAmount.MaxDecimalPlaces = 2;
				// The value uses a dot for grouping and a comma for decimals; three decimal places
				// exceed MaxDecimalPlaces 2.
				aAmount.Text = "1.234,567";
				Assert.Same(aAmount, aForm.Validate());
				aAmount.Text = "1.234,56";
				Assert.Null(aForm.Validate());
			}
		}

		[Fact]
		public void FormItemTextIsNullWhenEmptyRaisesTextChangedAndChoiceReadsListLive()
		{
			using (GosubForm aForm = new GosubForm())
			{
				GosubFormItem aText = _Item(aForm, GosubFormItemType.Text);
				int nChanged = 0;
				aText.TextChanged += delegate { nChanged++; };
				aText.Text = "x";
				// Assigning "" stores null. Both assignments count as changes, giving 2.
				aText.Text = "";
				Assert.Null(aText.Text);
				Assert.Equal(2, nChanged);

				ArrayList vsTexts = new ArrayList();
				GosubFormItem aChoice = _Item(aForm, GosubFormItemType.DropDown);
				aChoice.DropDownTexts = vsTexts;
				aChoice.Mandatory = true;
				aChoice.Text = "b";
				// Choice is the index of Text in DropDownTexts, looked up on each read in the list
				// object that was passed. Adding "a" and "b" afterwards therefore turns -1 into 1
				// without setting anything again.
				Assert.Equal(-1, aChoice.Choice);
				Assert.Same(aChoice, aForm.Validate());
				vsTexts.Add("a");
				vsTexts.Add("b");
				Assert.Equal(1, aChoice.Choice);
				Assert.Null(aForm.Validate());

				// ClearAllItems empties the values without removing the items.
				aForm.ClearAllItems();
				Assert.Null(aText.Text);
				Assert.Equal(-1, aChoice.Choice);
				// The mandatory choice is empty again after clearing, so it fails.
				Assert.Same(aChoice, aForm.Validate());
			}
		}

		[Fact]
		public void ListViewRaisesSelectionAndActivationOnKeysAndTaps()
		{
			using (CountingListView aList = new CountingListView())
			{
				// The bounds give the view real geometry so that tap coordinates map to rows.
				aList.Bounds = new System.Drawing.Rectangle(0, 0, 240, 300);
				aList.AddCell(new GosubListViewCell(120, System.Drawing.ContentAlignment.TopLeft, GosubListViewCellFlags.Wide));
				aList.AddCell(new GosubListViewCell(72, System.Drawing.ContentAlignment.TopRight, GosubListViewCellFlags.ShrinkToFit));
				// Cells are set up first; items are then added through the list returned by
				// BeginUpdate and finished with EndUpdate.
				aList.SetupComplete();
				IList aItems = aList.BeginUpdate();
				for (int i = 0; i < 3; i++)
				{
					aItems.Add(aList.CreateItem());
				}
				aList.EndUpdate();

				// Two Down presses from no selection end at index 1, so the first press selects
				// row 0. Each press raises one change.
				aList.Key(Keys.Down);
				aList.Key(Keys.Down);
				Assert.Equal(1, aList.SelectedIndex);
				Assert.Equal(2, aList.Changed);
				aList.Key(Keys.Enter);
				Assert.Equal(1, aList.Activated);

				// A tap selects the row and reports the cell; a tap on the selected row activates
				// it unless the view handled the cell click.
				int nRowHeight = aList.Font.Height + 3;
				aList.Tap(5, 2 * nRowHeight + 2);
				Assert.Equal(2, aList.SelectedIndex);
				Assert.Equal(3, aList.Changed);
				Assert.Equal(1, aList.Activated);
				// A second tap on the already selected row raises no selection change; it reports
				// the cell and activates the row.
				aList.Tap(5, 2 * nRowHeight + 2);
				Assert.Equal(2, aList.CellClicks);
				Assert.Equal(2, aList.Activated);
				aList.HandleCellClick = true;
				// With the cell click marked handled, the tap no longer activates.
				aList.Tap(5, 2 * nRowHeight + 2);
				Assert.Equal(2, aList.Activated);

				// Row 2 is the last row, so Down keeps the selection there.
				aList.Key(Keys.Down);
				Assert.Equal(2, aList.SelectedIndex);
				aList.Key(Keys.Up);
				Assert.Equal(1, aList.SelectedIndex);
			}
		}

		[Fact]
		public void RegistryValueReadsBackAndDeletes()
		{
			const string sPath = @"Software\GalviraTests\Gosub";
			GosubRegistryKey aCreated = GosubRegistryKey.Create(GosubRegistryKey.HKEY_CURRENT_USER, sPath);
			Assert.NotNull(aCreated);
			aCreated.Close();
			// FinApplication's helpers, on the key _Run would set.
			object aApp = typeof(FinApplication).GetField("g_aSingleton", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			FieldInfo aKeyName = typeof(FinApplication).GetField("m_sRegKeyName", BindingFlags.NonPublic | BindingFlags.Instance);
			object aSavedKeyName = aKeyName.GetValue(aApp);
			try
			{
				aKeyName.SetValue(aApp, sPath);
				// The non-ASCII path checks that the text survives writing and reading.
				FinApplication.SetRegistryValue("DataPath", "/home/ä/Galvira");
				Assert.Equal("/home/ä/Galvira", FinApplication.GetRegistryValue("DataPath"));
				FinApplication.DeleteRegistryValue("DataPath");
				Assert.Null(FinApplication.GetRegistryValue("DataPath"));
				// Deleting a value that is already gone must not throw.
				FinApplication.DeleteRegistryValue("DataPath");
			}
			finally
			{
				aKeyName.SetValue(aApp, aSavedKeyName);
				// Passing false means no exception if the tree is already missing.
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\GalviraTests", false);
			}
		}

		[Fact]
		public void OwnerInfoReadsNameAndEmailFromTheDeviceRecord()
		{
			using (RegistryKey aKey = Registry.CurrentUser.CreateSubKey(@"ControlPanel\Owner"))
			{
				object aSaved = aKey.GetValue("Owner");
				try
				{
					// A 638-byte binary record with UTF-16 text placed at byte offsets 0, 72 and
					// 564. The rest is zero, which ends each string.
					byte[] vbOwner = new byte[638];
					Encoding.Unicode.GetBytes("Erika Muster").CopyTo(vbOwner, 0);
					Encoding.Unicode.GetBytes("Firma").CopyTo(vbOwner, 72);
					Encoding.Unicode.GetBytes("erika@example.org").CopyTo(vbOwner, 564);
					aKey.SetValue("Owner", vbOwner, RegistryValueKind.Binary);
					GosubOwnerInfo aOwner = new GosubOwnerInfo();
					Assert.True(aOwner.Read());
					Assert.Equal("Erika Muster", aOwner.Name);
					Assert.Equal("erika@example.org", aOwner.Email);

					// An unset name stays null, so no licence can be derived from it.
					aKey.SetValue("Owner", new byte[638], RegistryValueKind.Binary);
					Assert.True(aOwner.Read());
					Assert.Null(aOwner.Name);
					Assert.Null(aOwner.Email);
				}
				finally
				{
					// Puts back the owner value the machine had, or removes the one the test
					// created.
					if (aSaved != null)
						aKey.SetValue("Owner", aSaved);
					else
						aKey.DeleteValue("Owner", false);
				}
			}
		}
	}
}
