/*
 * Copies machine data into the VFP step table BETAPLA in one pass. StartMdeAbgleichVfp first walks
 * the current machine occupancy, optionally reassigning cost centers and reopening orders. It then
 * sums quantities and times per order and step from the machine database into a dictionary.
 * Finally it walks the open BETAPLA steps and writes changed quantities, scrap, piece and setup
 * times, and a derived state. The public flags switch each kind of write on or off and, like both
 * connection strings, must be set before the call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using MajestyMDE.BusinessObjects;
using MajestyMDE.Classes;
using MajestyMDE.Connection.Mde;
using MajestyMDE.Connection.Vfp;
using MajestyMDE.Helper;

namespace MajestyMDE
{
	public class MajestyMdeManagerVfp
	{
		#region Globals

		/// <summary>
		/// When set, the MDE scrap total is written to BETAPLA and subtracted from the MDE good
		/// total. When clear, the scrap already stored in BETAPLA is subtracted instead.
		/// </summary>
		public bool AusschussUpdate;
		public bool IsBusy;
		/// <summary>
		/// Chooses the source of piece time: set reads the order table, clear reads the newest
		/// shift record.
		/// </summary>
		public bool IstStueckzeitAusFertigungAuftrag;
		public string MajestySerververzeichnis;
		public string MdeConnection;
		public string MdeMaschinenConnector;
		public bool MdeMaschineUpdate;
		/// <summary>
		/// Picks the timestamp column written with quantity, scrap and piece-time updates:
		/// mde_stamp when set, timestamp otherwise. State and cost-center updates always write
		/// timestamp.
		/// </summary>
		public bool MdeStampGutmenge;
		public bool Menge2Gutmenge;
		public bool Menge2MdeMenge;
		/// <summary>
		/// When set, a live BETAPLA state of 18 or more is never overwritten. When clear, a step
		/// that is neither done nor on a machine becomes cancelled.
		/// </summary>
		public bool Mjbde;
		public string VfpConnection;
		public bool ZustandFertigenBeendetUpdate;
		public bool ZustandProdUnterbrochenGeplantUpdate;
		public bool ZustandProdUnterbrochenUngeplantUpdate;
		public bool ZustandProduzierenUpdate;
		public bool ZustandRuestenUpdate;
		private readonly MdeDataManager _mdeDataManager = new MdeDataManager();
		private readonly MajestyVfpDataManager _vfpManager = new MajestyVfpDataManager();

		#endregion Globals

		#region Init / UI

		/// <summary>
		///     Der Server für mehrere Sessions / VFP-Database Access WRITE und SELECT gesperrt und wird erst wieder nach
		///     commit/rollback freigegeben
		///     Deswegen ist ein ExecuteReader notwendig und die Verbindung zur Datenbank wird anschließend gleich wieder geschlossen
		/// </summary>
		public void StartMdeAbgleichVfp()
		{
			//bei vorhandener SPERRE.INI oder ZWANGENDE.INI wir kein MDE-Abgleich durchgeführt
			if (!string.IsNullOrEmpty(MajestySerververzeichnis))
			{
				// The lock check runs only when a server directory is configured; with none, the
				// pass always proceeds.
				if (File.Exists(MajestySerververzeichnis + "\\SPERRE.INI") || File.Exists(MajestySerververzeichnis + "\\ZWANGENDE.INI"))
				{
					Logmanager.LogAccess("SPERRE.INI bzw. ZWANGENDE.INI gefunden -> Kein Datenabgleich!");
					Logmanager.LogError("SPERRE.INI bzw. ZWANGENDE.INI gefunden -> Kein Datenabgleich!");
					return;
				}
			}

			var starttime = DateTime.Now;
			IsBusy = true;
			// Both setters push the strings into the static connection holders, so these
			// assignments must come before the first query below.
			_mdeDataManager.ConnectionString = MdeConnection;
			_vfpManager.ConnectionString = VfpConnection;

			string timestampname = MdeStampGutmenge ? "mde_stamp" : "timestamp";

			Logmanager.LogAccess("Beginn MDEAbgleich 2.2 für " + VfpConnection);

			// Empty unless MdeMaschineUpdate is set; otherwise it maps each trimmed cost center to
			// its trimmed connector value.
			Dictionary<string, string> koststList = GetMajestyKostenstellen();

			#region Maschineninformation

			foreach (DataRow maschinenbelegung in _mdeDataManager.GetMdeDatatableByQuery("SELECT [Auftr Nr], [Arbg Nr], [Masch Nr] as 'mde_maschine' FROM [Maschinenbelegung] WHERE [Auftr Nr] IS NOT NULL").Rows)
			{
				if (MdeMaschineUpdate)
				{
					UpdateMaschine(maschinenbelegung, koststList);
				}
				// STR(betaufnr,8,0)+STR(posnr,4,0) on both sides matches order and step together
				// as one fixed-width string. The MDE values are first turned into whole numbers by
				// ToVfpNumber.
				foreach (DataRow betaufzustand in _vfpManager.GetMajestyVfpDatatableByQuery(
					$"SELECT betapla.betaufnr, betapla.posnr, betauf.status, betapla.zustand FROM BETAPLA INNER JOIN BETAUF ON BETAUF.betaufnr = BETAPLA.betaufnr WHERE STR(betapla.betaufnr,8,0)+STR(betapla.posnr,4,0) = STR({ToVfpNumber(maschinenbelegung["Auftr Nr"])},8,0)+STR({ToVfpNumber(maschinenbelegung["Arbg Nr"])},4,0) AND betapla.zustand = 20 AND BETAPLA.mde AND !BETAPLA.zustandfix").Rows)
				{
					// Setting the status back to 89 puts the order under the 90 limit of the
					// open-steps query below, so that query processes its steps in this same pass.
					if (int.Parse(betaufzustand["status"].ToString()) > 90)
					{
						Logmanager.LogAccess(
							$"Anzahl aktualisierter BETAUF-Saetze: {_vfpManager.ExecuteNonQueryMajestyVfp($"UPDATE BETAUF SET status = 89 WHERE betaufnr = {betaufzustand["betaufnr"]}")}");

					}
					// Steps already in the delivered state get the state derivation here, whether
					// or not the later pass finds MDE totals for them.
					if (int.Parse(betaufzustand["zustand"].ToString()) == (int)BdeZustand.AbgelieferteMenge)
					{
						HoleLangfristigerZustandausMde(betaufzustand);
					}
				}
			}

			#endregion Maschineninformation

			#region Datenuebermittlung

			Logmanager.LogAccess("MDEAbgleich 2.3");

			// Totals per order and step across all [Fertigung Auftrag] rows. A NULL good-quantity
			// or setup-time sum counts as 0.
			DataTable fertigungAuftragTable = _mdeDataManager.GetMdeDatatableByQuery("SELECT [Auftr Nr] as 'aufnr',[Arbg Nr] as 'arbgangnr', SUM([St Gesamt Ist]) as 'sum_gesamtist', SUM([Ausschuß Gesamt]) as 'sum_gesamtausschuss', SUM([laufzeit gesamt ist]) as 'sum_laufzeit_gesamt_ist', SUM([stillstandszeit 2]) as 'sum_stillstandszeit_2' FROM [Fertigung Auftrag] GROUP BY [Auftr Nr], [Arbg Nr]");

			Dictionary<string, MdeFertigungAuftragItem> gutmengenDictionary = new Dictionary<string, MdeFertigungAuftragItem>();

			// Example: 45 seconds per piece becomes 0.75 minutes; a missing or unparsable piece
			// time gives 0.
			foreach (DataRow auftrag in fertigungAuftragTable.Rows)
			{
				// The machine's seconds per piece, turned into minutes rounded to two places.
				var fertigungAuftragItem = new MdeFertigungAuftragItem
				{
					Betaufnr = auftrag["aufnr"].ToString(),
					Arbposnr = auftrag["arbgangnr"].ToString(),
					Gutmenge = auftrag["sum_gesamtist"] is DBNull ? 0 : double.Parse(auftrag["sum_gesamtist"].ToString()),
					Stueckzeit = Math.Round(GetIstStueckzeitFromMde(auftrag["aufnr"].ToString(), auftrag["arbgangnr"].ToString()) / 60, 2),
					Ruestzeit = auftrag["sum_stillstandszeit_2"] is DBNull ? 0 : double.Parse(auftrag["sum_stillstandszeit_2"].ToString())
				};
				// A NULL scrap sum becomes an empty string, so TryParse fails and Ausschuss stays
				// 0.
				double ausschussmenge;
				if (double.TryParse(auftrag["sum_gesamtausschuss"].ToString(), out ausschussmenge))
				{
					fertigungAuftragItem.Ausschuss = ausschussmenge;
				}
				// The key is order + "-" + step, and must match the lookup key built below the same
				// way.
				gutmengenDictionary.Add(fertigungAuftragItem.Betaufnr + "-" + fertigungAuftragItem.Arbposnr, fertigungAuftragItem);
			}

			#endregion Datenuebermittlung

			#region Update VFP-Datenbank

			Logmanager.LogAccess("MDEAbgleich 2.4");
			// A step with no entry in the totals dictionary gets no quantity, time or state update
			// here.
			foreach (
						DataRow offeneArbeitsgaenge in
							_vfpManager.GetMajestyVfpDatatableByQuery("SELECT betapla.betaufnr, betapla.posnr, betapla.gutmenge, betapla.mde_menge, betapla.ausschuss, betapla.korrmenge, betapla.ist_ruest, betapla.ist_stueck, betapla.zustand FROM BETAPLA INNER JOIN BETAUF ON BETAUF.betaufnr = BETAPLA.betaufnr WHERE BETAUF.status < 90 AND BETAPLA.mde AND !BETAPLA.zustandfix")
								.Rows)
			{
				double ausschuss = double.Parse(offeneArbeitsgaenge["ausschuss"].ToString());
				// A nonzero correction quantity protects the stored quantities, so only the state
				// derivation runs for that step.
				if (double.Parse(offeneArbeitsgaenge["korrmenge"].ToString()) != 0)
				{
					Logmanager.LogAccess(
						$"Aufgrund einer gefundenen 'Korrmenge' werden die Mengen bei BA {offeneArbeitsgaenge["betaufnr"]} / Pos {offeneArbeitsgaenge["posnr"]} nicht aus MDE ermittelt");
					HoleLangfristigerZustandausMde(offeneArbeitsgaenge);
					continue;
				}


				MdeFertigungAuftragItem mdeFertigungAuftragItem;
				if (gutmengenDictionary.TryGetValue(offeneArbeitsgaenge["betaufnr"] + "-" + offeneArbeitsgaenge["posnr"], out mdeFertigungAuftragItem))
				{
					// Example: MDE good total 500, MDE scrap 30, stored scrap 20. With
					// AusschussUpdate off, the good value becomes 480 and scrap is left alone.
					// With it on, the good value becomes 470 and scrap is written as 30.
					double gutmenge = mdeFertigungAuftragItem.Gutmenge;
					if (!AusschussUpdate)
					{
						gutmenge = gutmenge - ausschuss;
					}
					if (gutmenge > 99999999)
					{
						Logmanager.LogError($"MDE-Gutmenge: {gutmenge} ist nicht Datenbankkonform und wird automatisch auf 99999999 gesetzt");
						gutmenge = 99999999;
					}
					double mdeAusschuss = mdeFertigungAuftragItem.Ausschuss;
					// Scrap above the limit is reset to 0 instead of being capped, unlike the
					// other three values.
					if (mdeAusschuss > 99999999)
					{
						Logmanager.LogError(
							$"MDE-Ausschuss: {mdeAusschuss} ist nicht Datenbankkonform und wird automatisch auf 0 gesetzt");
						mdeAusschuss = 0;
					}
					double stueckzeit = mdeFertigungAuftragItem.Stueckzeit;
					if (stueckzeit > 99999.99)
					{
						Logmanager.LogError(
							$"MDE-Stueckzeit: {stueckzeit} ist nicht Datenbankkonform und wird automatisch auf 99999.99 gesetzt");
						stueckzeit = 99999.99;
					}
					double ruestzeit = mdeFertigungAuftragItem.Ruestzeit;
					if (ruestzeit > 99999.99)
					{
						Logmanager.LogError(
							$"MDE-Ruestzeit: {ruestzeit} ist nicht Datenbankkonform und wird automatisch auf 99999.99 gesetzt");
						ruestzeit = 99999.99;
					}

					#region Gutmenge Update

					// This runs after capping, so a good total of 100000050 is first cut to
					// 99999999 and then reduced by the scrap.
					if (AusschussUpdate)
					{
						gutmenge = gutmenge - mdeAusschuss;
					}

					if (Menge2Gutmenge)
					{
						if (gutmenge != double.Parse(offeneArbeitsgaenge["gutmenge"].ToString()))
						{
							// Replace turns a culture decimal comma into the dot the SQL literal
							// needs, so 12,5 becomes 12.5.
							int anzahlUpdate = _vfpManager.ExecuteNonQueryMajestyVfp(
								$"UPDATE BETAPLA SET gutmenge = {gutmenge.ToString().Replace(',', '.')}, {timestampname} = '{GetCurrentTimestamp()}' WHERE STR(BETAPLA.betaufnr,8,0)+STR(BETAPLA.posnr,4,0) = STR({offeneArbeitsgaenge["betaufnr"]},8,0)+STR({offeneArbeitsgaenge["posnr"]},4,0)");
							Logmanager.LogAccess(
								$"Gutmengenaktualisierung von {anzahlUpdate} BETAPLA-Saetze(n)");
						}
					}

					// Each flag compares against the column it writes. With both on, the same value
					// goes to both columns.
					if (Menge2MdeMenge)
					{
						if (gutmenge != double.Parse(offeneArbeitsgaenge["mde_menge"].ToString()))
						{
							int anzahlUpdate = _vfpManager.ExecuteNonQueryMajestyVfp(
								$"UPDATE BETAPLA SET mde_menge = {gutmenge.ToString().Replace(',', '.')}, {timestampname} = '{GetCurrentTimestamp()}' WHERE STR(BETAPLA.betaufnr,8,0)+STR(BETAPLA.posnr,4,0) = STR({offeneArbeitsgaenge["betaufnr"]},8,0)+STR({offeneArbeitsgaenge["posnr"]},4,0)");
							Logmanager.LogAccess(
								$"Gutmengenaktualisierung von {anzahlUpdate} BETAPLA-Saetze(n)");
						}
					}


					#endregion Gutmenge Update

					#region Ausschuss Update

					if (AusschussUpdate)
					{
						if (mdeAusschuss != double.Parse(offeneArbeitsgaenge["ausschuss"].ToString()))
						{
							int anzahlUpdate = _vfpManager.ExecuteNonQueryMajestyVfp(
								$"UPDATE BETAPLA SET ausschuss = {mdeAusschuss.ToString().Replace(',', '.')}, {timestampname} = '{GetCurrentTimestamp()}' WHERE STR(BETAPLA.betaufnr,8,0)+STR(BETAPLA.posnr,4,0) = STR({offeneArbeitsgaenge["betaufnr"]},8,0)+STR({offeneArbeitsgaenge["posnr"]},4,0)");
							Logmanager.LogAccess(
								$"Ausschussmengenaktualisierung von {anzahlUpdate} BETAPLA-Saetze(n)");
						}
					}

					#endregion Ausschuss Update

					#region Stückzeit Update

					// Zero means no piece time came from MDE, so the stored value is kept.
					if (stueckzeit > 0)
					{
						if (stueckzeit != double.Parse(offeneArbeitsgaenge["ist_stueck"].ToString()))
						{
							int anzahlUpdate = _vfpManager.ExecuteNonQueryMajestyVfp(
								$"UPDATE BETAPLA SET ist_stueck = {stueckzeit.ToString().Replace(',', '.')}, {timestampname} = '{GetCurrentTimestamp()}' WHERE STR(BETAPLA.betaufnr,8,0)+STR(BETAPLA.posnr,4,0) = STR({offeneArbeitsgaenge["betaufnr"]},8,0)+STR({offeneArbeitsgaenge["posnr"]},4,0)");
							Logmanager.LogAccess(
								$"IST-Stueckzeitaktualisierung von {anzahlUpdate} BETAPLA-Saetze(n)");
						}
					}

					#endregion Stückzeit Update

					// Setup time is written even when it is 0, and this update leaves both
					// timestamp columns unchanged.
					if (ruestzeit != double.Parse(offeneArbeitsgaenge["ist_ruest"].ToString()))
					{
						int anzahlUpdate = _vfpManager.ExecuteNonQueryMajestyVfp(
							$"UPDATE BETAPLA SET ist_ruest = {ruestzeit.ToString().Replace(',', '.')} WHERE STR(BETAPLA.betaufnr,8,0)+STR(BETAPLA.posnr,4,0) = STR({offeneArbeitsgaenge["betaufnr"]},8,0)+STR({offeneArbeitsgaenge["posnr"]},4,0)");
						Logmanager.LogAccess(
							$"IST-Ruestzeitaktualisierung von {anzahlUpdate} BETAPLA-Saetze(n)");
					}

					#region Zustand Update

					HoleLangfristigerZustandausMde(offeneArbeitsgaenge);

					#endregion Zustand Update
				}
			}
			IsBusy = false;

			#endregion Update VFP-Datenbank

			fertigungAuftragTable.Clear();
			gutmengenDictionary.Clear();
			Logmanager.LogAccess($"Ende MDEAbgleich. Dauer: {(DateTime.Now - starttime).TotalMinutes} Minuten");
		}

		#endregion Init / UI

		#region Logic

		/// <summary>
		/// Converts an MDE key to a whole number with invariant culture. Strings such as "1234"
		/// parse, and fractions are rounded to the nearest even integer, so 12.5 becomes 12.
		/// </summary>
		private static long ToVfpNumber(object xValue)
		{
			return Convert.ToInt64(xValue, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The OLE DB provider binds parameters by position, so the single unnamed parameter fills
		/// the one ? placeholder. Order, step and timestamp are placed directly in the SQL text.
		/// </summary>
		private static int UpdateBetaplaKostst(string xKostst, string xTimestamp, object xBetaufnr, object xPosnr)
		{
			string commandText = $"UPDATE BETAPLA SET kostst = ?, timestamp = '{xTimestamp}' WHERE STR(BETAPLA.betaufnr,8,0)+STR(BETAPLA.posnr,4,0) = STR({xBetaufnr},8,0)+STR({xPosnr},4,0)";
			Logmanager.LogAccess("ExecuteNonQuery VFP: " + commandText + " [kostst = '" + xKostst + "']");
			int retValue;
			using (var dbConn = MajestyVfpDatabaseManager.MajestyVfpdbConnection)
			{
				using (var dbCmd = dbConn.CreateCommand())
				{
					if (dbCmd.Connection.State != ConnectionState.Open)
					{
						dbCmd.Connection.Open();
					}
					dbCmd.CommandText = commandText;
					DbParameter parameter = dbCmd.CreateParameter();
					parameter.Value = xKostst;
					dbCmd.Parameters.Add(parameter);
					retValue = dbCmd.ExecuteNonQuery();
					dbConn.Close();
				}
			}
			return retValue;
		}

		/// <summary>
		/// Multiplies the rounded day value (the OLE date plus 2415018.5) by 100000 and adds the
		/// rounded seconds since midnight. Seconds stay within five digits, so at 10:00:00 the
		/// result ends in 36000.
		/// </summary>
		private static string GetCurrentTimestamp()
		{
			double tag = Math.Round(DateTime.Now.ToOADate() + 2415018.5, 0);
			double sekunden = Math.Round((DateTime.Now - DateTime.Today).TotalSeconds, 0);
			return (tag * 100000 + sekunden).ToString();
		}

		/// <summary>
		/// When a query returns several rows the last one wins; with no row, or a value that cannot
		/// be parsed, the result is 0.
		/// </summary>
		private double GetIstStueckzeitFromMde(string xAufnr, string xArbgangnr)
		{
			double ret = 0;
			// The flag picks the source: either the shift record with the highest Satz Nr for this
			// order and step, or the rows of the order table.
			if (!IstStueckzeitAusFertigungAuftrag)
			{
				foreach (
					DataRow r in
						_mdeDataManager.GetMdeDatatableByQuery(
							"SELECT [Ist sec/St] as 'ist_sec_st' FROM [Fertigung Schicht] WHERE [Satz Nr]=(SELECT MAX([Satz Nr]) FROM [Fertigung Schicht] WHERE [Fertigung Schicht].[Auftr Nr] = @p0 AND [Fertigung Schicht].[Arbg Nr] = @p1)",
							xAufnr, xArbgangnr).Rows)
				{
					double.TryParse(r["ist_sec_st"].ToString(), out ret);
				}
			}
			else
			{
				foreach (
					DataRow r in
						_mdeDataManager.GetMdeDatatableByQuery(
							"SELECT [Ist sec/St] as 'ist_sec_st' FROM [Fertigung Auftrag] WHERE [Fertigung Auftrag].[Auftr Nr] = @p0 AND [Fertigung Auftrag].[Arbg Nr] = @p1",
							xAufnr, xArbgangnr).Rows)
				{
					double.TryParse(r["ist_sec_st"].ToString(), out ret);
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns an empty map when machine updates are off; UpdateMaschine is called only when
		/// they are on. The connector column defaults to kostst, which maps each cost center to
		/// itself, and that default is stored back into the field.
		/// </summary>
		private Dictionary<string, string> GetMajestyKostenstellen()
		{
			var koststList = new Dictionary<string, string>();
			if (!MdeMaschineUpdate)
				return koststList;

			if (string.IsNullOrEmpty(MdeMaschinenConnector))
				MdeMaschinenConnector = "kostst";

			foreach (
				DataRow r in _vfpManager.GetMajestyVfpDatatableByQuery("SELECT kostst, " + MdeMaschinenConnector + " as 'connector' FROM kostst").Rows)
			{
				// A duplicate cost center makes Add throw, so the error is logged and the first
				// mapping is kept.
				try
				{
					koststList.Add(r["kostst"].ToString().Trim(), r["connector"].ToString().Trim());
				}
				catch (Exception e)
				{
					Logmanager.LogError(e.ToString());
				}
			}
			return koststList;
		}

		/// <summary>
		/// Derives a state from each MDE order record of the step, in Satz Nr order, and writes it
		/// when it differs from the live BETAPLA state. The live state is re-read for each record,
		/// so the last record that yields a state decides the final value.
		/// </summary>
		private void HoleLangfristigerZustandausMde(DataRow offeneArbeitsgaenge)
		{

			foreach (
				DataRow fertAuftrag in
					_mdeDataManager.GetMdeDatatableByQuery(
						"SELECT [Fertigung Auftrag].[Stillstand Nr] as 'StillstandNr', Auftragsplanung.[erledigt j/n] as 'erledigt' FROM [Fertigung Auftrag] LEFT JOIN [Auftragsplanung] ON Auftragsplanung.[Auftr Nr] = [Fertigung Auftrag].[Auftr Nr] AND Auftragsplanung.[Arbg Nr] = [Fertigung Auftrag].[Arbg Nr] WHERE [Fertigung Auftrag].[Auftr Nr] = @p0 AND [Fertigung Auftrag].[Arbg Nr] = @p1 ORDER BY [Fertigung Auftrag].[Satz Nr]",
						offeneArbeitsgaenge["betaufnr"].ToString(), offeneArbeitsgaenge["posnr"].ToString()).
						Rows)
			{
				int zustand = -1;
				// A missing Auftragsplanung row gives an empty value and therefore false; only the
				// exact text "True" counts as done.
				bool erledigt = !string.IsNullOrEmpty(fertAuftrag["erledigt"].ToString()) && fertAuftrag["erledigt"].ToString() == "True";
				int maschinenbelegungcount = _mdeDataManager.GetMdeDatatableByQuery("SELECT [Auftr Nr], [Arbg Nr] FROM [Maschinenbelegung] WHERE [Auftr Nr] = @p0 AND [Arbg Nr] = @p1", offeneArbeitsgaenge["betaufnr"].ToString(), offeneArbeitsgaenge["posnr"].ToString()).Rows.Count;

				// A record without a stop number derives no state.
				int currentStillstand;
				if (!int.TryParse(fertAuftrag["StillstandNr"].ToString(), out currentStillstand))
					continue;
				// Later rules overwrite earlier ones, and the two interrupted rules fire only when
				// nothing matched before them. Example: stop 2, one occupancy row, not done and
				// the setup flag on yields Ruesten.
				if (ZustandRuestenUpdate && currentStillstand == 2 && maschinenbelegungcount > 0)
					zustand = (int)BdeZustand.Ruesten;
				if (ZustandProduzierenUpdate && currentStillstand == 0 && maschinenbelegungcount > 0)
					zustand = (int)BdeZustand.Produktion;
				if (ZustandFertigenBeendetUpdate && erledigt && maschinenbelegungcount == 0)
					zustand = (int)BdeZustand.AbgelieferteMenge;
				if (ZustandProdUnterbrochenGeplantUpdate && zustand == -1 && currentStillstand != 2 && currentStillstand != 1 &&
					currentStillstand != 0 && maschinenbelegungcount > 0)
					zustand = (int)BdeZustand.ProduktionUnterbrochenUngeplant;
				if (ZustandProdUnterbrochenUngeplantUpdate && zustand == -1 && currentStillstand == 1 && maschinenbelegungcount > 0)
					zustand = (int)BdeZustand.ProduktionUnterbrochenUngeplant;
				// A missing BETAPLA row yields -1, which cancels the write.
				int mjzustand = HoleLiveZustandAusBetapla(int.Parse(offeneArbeitsgaenge["betaufnr"].ToString()),
					int.Parse(offeneArbeitsgaenge["posnr"].ToString()));
				if (mjzustand == -1)
					zustand = -1;
				if (Mjbde && mjzustand >= 18)
					zustand = -1;
				// This runs after the live-state checks, so in non-Mjbde mode it applies even when
				// those checks cleared the state.
				if (!Mjbde && !erledigt && maschinenbelegungcount == 0)
				{
					zustand = (int)BdeZustand.Storniert;
				}
				// Nothing is written when no rule matched or the derived state already equals the
				// live one.
				if (zustand != -1 && zustand != mjzustand)
				{
					Logmanager.LogArbgangZustand(
						$"BA: {offeneArbeitsgaenge["betaufnr"]} Pos: {offeneArbeitsgaenge["posnr"]} MJ-Zustand:{mjzustand} Neuer Zustand: {zustand}");
					Logmanager.LogArbgangZustand($"Zustand bei BA: {offeneArbeitsgaenge["betaufnr"]} Pos: {offeneArbeitsgaenge["posnr"]} von MJ-Zustand:{mjzustand} auf neuer Zustand: {zustand} aktualisiert");
					string timestamp = GetCurrentTimestamp();
					int anzahlUpdate = _vfpManager.ExecuteNonQueryMajestyVfp($"UPDATE BETAPLA SET zustand = {zustand}, timestamp = '{timestamp}' WHERE STR(BETAPLA.betaufnr,8,0)+STR(BETAPLA.posnr,4,0) = STR({offeneArbeitsgaenge["betaufnr"]},8,0)+STR({offeneArbeitsgaenge["posnr"]},4,0)");
					Logmanager.LogAccess(
						$"Zustandsaktualisierung von {anzahlUpdate} BETAPLA-Saetze(n)");
				}
			}
		}


		private int HoleLiveZustandAusBetapla(int xBetaufnr, int xPosnr)
		{
			int liveZustand = -1;

			foreach (
				DataRow r in
					_vfpManager.GetMajestyVfpDatatableByQuery(
						$"SELECT betapla.zustand FROM BETAPLA WHERE STR(BETAPLA.betaufnr,8,0)+STR(BETAPLA.posnr,4,0) = STR({xBetaufnr},8,0)+STR({xPosnr},4,0)").
						Rows)
			{
				liveZustand = int.Parse(r["zustand"].ToString());
			}

			return liveZustand;
		}

		private void UpdateMaschine(DataRow xDataRow, Dictionary<string, string> xKoststList)
		{
			foreach (
				DataRow r in
					_vfpManager.GetMajestyVfpDatatableByQuery(
						$"SELECT betapla.betaufnr, betapla.posnr, betapla.kostst FROM BETAPLA WHERE STR(betapla.betaufnr,8,0)+STR(betapla.posnr,4,0) = STR({ToVfpNumber(xDataRow["Auftr Nr"])},8,0)+STR({ToVfpNumber(xDataRow["Arbg Nr"])},4,0) AND BETAPLA.mde AND !BETAPLA.zustandfix").
						Rows)
			{
				string mdeMaschine = xDataRow["mde_maschine"].ToString().Trim();

				//nur updaten wenn die Maschine der kostst anders ist
				string aktuelleMaschine;
				// A cost center missing from the map counts as a mismatch.
				if (!xKoststList.TryGetValue(r["kostst"].ToString().Trim(), out aktuelleMaschine) || aktuelleMaschine != mdeMaschine)
				{
					string newKostst = string.Empty;
					// This is a reverse lookup by value: when several cost centers share the
					// machine value, the first one the enumeration yields wins.
					foreach (KeyValuePair<string, string> koststItem in xKoststList)
					{
						if (koststItem.Value != mdeMaschine)
							continue;
						newKostst = koststItem.Key;
						break;
					}

					if (string.IsNullOrEmpty(newKostst))
					{
						Logmanager.LogError(
							$"MDE-Maschine {mdeMaschine} nicht in Majesty gefunden, Maschine wird nicht gesetzt.");
					}
					else
					{
						int anzahlUpdate = UpdateBetaplaKostst(newKostst, GetCurrentTimestamp(), r["betaufnr"], r["posnr"]);
						Logmanager.LogAccess(
							$"Maschinenupdate von {anzahlUpdate} BETAPLA-Saetze(n)");
					}
				}
			}
		}

		#endregion Logic
	}
}
