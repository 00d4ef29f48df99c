/*
 * Copies machine data (MDE) into the production tables, one pass per call of
 * StartMdeAbgleichDotNet. That method creates the two data managers used by every helper, so the
 * helpers only work after it has started. It loads the state lookup, the summed MDE figures per
 * order and step, and the open operations. It then joins each operation to its MDE figures by the
 * key "order-position". For each match it derives a new state, makes sure a BDE and an MDE record
 * exist, and writes states, quantities and times. The public flags, set by the caller, choose
 * which state rules and quantity copies apply.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using MajestyMDE.BusinessObjects;
using MajestyMDE.Classes;
using MajestyMDE.Connection.DotNet;
using MajestyMDE.Connection.Mde;
using MajestyMDE.Helper;

namespace MajestyMDE
{
    /// <summary>
    /// The public flags are read during a run, so they must be set before StartMdeAbgleichDotNet is
    /// called.
    /// </summary>
    public class MajestyMdeManagerDotNet
    {
        /// <summary>
        /// Set to true when a run starts and back to false once all operations have been processed.
        /// </summary>
        public bool IsBusy;
        /// <summary>
        /// Chooses the source table for actual piece times in GetIstStueckzeitenFromMde.
        /// </summary>
        public bool IstStueckzeitAusFertigungAuftrag;
        /// <summary>
        /// Handed to a new MdeDataManager at the start of each run.
        /// </summary>
        public string MdeConnection;
        /// <summary>
        /// When set, the MDE good quantity is also written to BDEGutmenge of the operation.
        /// </summary>
        public bool Menge2BdeGutmenge;
        /// <summary>
        /// When set, the MDE good quantity is written as the counter value into both the BDE record
        /// and the operation.
        /// </summary>
        public bool Menge2Zaehlerstand;
        /// <summary>
        /// When true, this class inserts no BDE records, a live state of 18 or more blocks state
        /// changes, and the Storniert rule is off.
        /// </summary>
        public bool Mjbde;
        /// <summary>
        /// Each of these five flags enables one rule in HoleLangfristigerZustandausMde; with a flag
        /// off, that rule never sets a state.
        /// </summary>
        public bool ZustandFertigenBeendetUpdate;
        public bool ZustandProdUnterbrochenGeplantUpdate;
        public bool ZustandProdUnterbrochenUngeplantUpdate;
        public bool ZustandProduzierenUpdate;
        public bool ZustandRuestenUpdate;

        /// <summary>
        /// Runs parameterised SqlCommands against the production tables; it is replaced at each
        /// run.
        /// </summary>
        private MajestyDotNetQueryManager _dotNetQueryManager;
        /// <summary>
        /// Runs query text against the MDE tables; it is replaced at each run, so a changed
        /// MdeConnection takes effect on the next run.
        /// </summary>
        private MdeDataManager _mdeDataManager;

        /// <summary>
        /// Maps each numeric ZUSTAND to the ID of its state row. Rows with a value that cannot be
        /// parsed are skipped, and for a duplicate ZUSTAND the first row read wins: rows (A, 20)
        /// then (B, 20) give 20 -&gt; A.
        /// </summary>
        private Dictionary<int, Guid> LoadArbeitsgangZustandDict()
        {
            var result = new Dictionary<int, Guid>();
            using (var commandZustaende = new SqlCommand())
            {
                var query = "SELECT [tab_Arbeitsgang_Zustand].[ID], [tab_Arbeitsgang_Zustand].[ZUSTAND]";
                query += " FROM [tab_Arbeitsgang_Zustand] ";
                commandZustaende.CommandText = query;

                // Needs _dotNetQueryManager, so this method is only valid after
                // StartMdeAbgleichDotNet has created it.
                var dataTable = _dotNetQueryManager.GetDatatableByDbCommand(commandZustaende);
                foreach (DataRow row in dataTable.Rows)
                {
                    int zustand;
                    Guid id;
                    if (int.TryParse(row["ZUSTAND"].ToString(), out zustand) && 
                        Guid.TryParse(row["ID"].ToString(), out id) && !result.ContainsKey(zustand))
                        result.Add(zustand, id);
                }
            }
            return result;
        }

        /// <summary>
        /// Processes every open operation once. A state, quantity or time is written only where it
        /// differs from what is stored or is still NULL.
        /// </summary>
        public void StartMdeAbgleichDotNet()
        {
            var start = DateTime.Now;
            IsBusy = true;
            _dotNetQueryManager = new MajestyDotNetQueryManager();
            _mdeDataManager = new MdeDataManager {ConnectionString = MdeConnection};

            Logmanager.LogAccess("Beginn MDEAbgleich 2.2");
            Logmanager.LogAccess("1");
            // Loaded once per run, so a state row added during the run is not seen until the next
            // run.
            var arbeitsgangZustaende = LoadArbeitsgangZustandDict();
            Logmanager.LogAccess("2");
            var mdeFertigungAuftragDic = LoadMdeFertigungAuftragDict();
            Logmanager.LogAccess("3");
            // The table holds one row per operation that has MDE capture switched on and whose
            // order is not reported as finished.
            using (var arbeitsPlaneDataTable = LoadOffeneArbeitsgaengeDataTable())
            {
                Logmanager.LogAccess("4");
                foreach (DataRow offenerArbeitsgang in arbeitsPlaneDataTable.Rows)
                {
                    // An operation with no MDE figures under its key, or with an ID that is not a
                    // GUID, is skipped, and nothing is written for it.
                    MdeFertigungAuftragItem mdeFertigungAuftragItem;
                    Guid arbeitsplanbaId;
                    // The key is the order number, "-" and the position, as in the order
                    // dictionary.
                    if (mdeFertigungAuftragDic.TryGetValue(string.Format("{0}-{1}", offenerArbeitsgang["BETAUFNR"], offenerArbeitsgang["POSITIONSNUMMER"]), out mdeFertigungAuftragItem) && Guid.TryParse(offenerArbeitsgang["ID"].ToString(), out arbeitsplanbaId))
                    {
                        // An empty GUID means the operation has no BDE record yet. When Mjbde is
                        // false, one is inserted below.
                        Guid bdeAktuelleId;
                        if (!Guid.TryParse(offenerArbeitsgang["BDE_AKTUELLEID"].ToString(), out bdeAktuelleId))
                            bdeAktuelleId = Guid.Empty;
                        // An empty GUID means no MDE record exists yet, so one is inserted before
                        // the MDE update.
                        Guid mdeId;
                        if (!Guid.TryParse(offenerArbeitsgang["MDE_ID"].ToString(), out mdeId))
                            mdeId = Guid.Empty;
                        // Becomes -1 when the operation has no state row, because the state comes
                        // from a LEFT JOIN that yields NULL.
                        int bdeAktuellerZustand;
                        if (!int.TryParse(offenerArbeitsgang["BDE_AKTUELLERZUSTAND"].ToString(), out bdeAktuellerZustand)) bdeAktuellerZustand = -1;

                        if (bdeAktuellerZustand == (int) BdeZustand.AbgelieferteMenge)
                            continue; //If Arbeitsgang is already finished, ignore...

                        // -1 means the MDE data gives no state for this operation, and no state is
                        // written.
                        int neuerBdeZustand = HoleLangfristigerZustandausMde(offenerArbeitsgang, bdeAktuellerZustand);

                        Guid produktionsressource;
                        if (!Guid.TryParse(offenerArbeitsgang["IDPRODUKTIONSRESSOURCE"].ToString(), out produktionsressource)) produktionsressource = Guid.Empty;

                        if (bdeAktuellerZustand == (int) BdeZustand.AbgelieferteMenge && neuerBdeZustand == -1)
                            continue; //Skip if can't insert generic status for already finished Arbeitsgang

                        #region BDE

                        // Without Mjbde, the service creates the BDE record itself, so the state
                        // and counter updates below have a row to target.
                        if (!Mjbde)
                        {
                            if (bdeAktuelleId == Guid.Empty || bdeAktuellerZustand == (int)BdeZustand.AbgelieferteMenge)
                            {
                                // The new ID also serves as IDBUCHUNGSSATZ. The record is inserted
                                // without ZUSTAND, and the update below accepts NULL, so it can
                                // give the record its first state.
                                bdeAktuelleId = Guid.NewGuid();
                                var bdeInsertCommand = new SqlCommand("INSERT INTO tab_Betriebsdatenerfassung (DATUM, ID, IDARBEITSPLANBA, VORGANG, IDBUCHUNGSSATZ, IDPRODUKTIONSRESSOURCE, DATUMNEU, DATUMEDIT, USEREDIT, USERNEU) VALUES (@datum, @id, @idarbeitsplanba, @vorgang, @idbuchungssatz, @idproduktionsressource, @datumneu, @datumedit, @useredit, @userneu)");
                                bdeInsertCommand.Parameters.AddWithValue("@datum", DateTime.Now);
                                bdeInsertCommand.Parameters.AddWithValue("@id", bdeAktuelleId);
                                bdeInsertCommand.Parameters.AddWithValue("@idarbeitsplanba", arbeitsplanbaId);
                                bdeInsertCommand.Parameters.AddWithValue("@vorgang", (int)BdeVorgang.Stammdaten);
                                bdeInsertCommand.Parameters.AddWithValue("@idbuchungssatz", bdeAktuelleId);
                                bdeInsertCommand.Parameters.AddWithValue("@idproduktionsressource", produktionsressource);
                                bdeInsertCommand.Parameters.AddWithValue("@datumneu", DateTime.Now);
                                bdeInsertCommand.Parameters.AddWithValue("@datumedit", DateTime.Now);
                                bdeInsertCommand.Parameters.AddWithValue("@useredit", "Majesty-MDE-Service");
                                bdeInsertCommand.Parameters.AddWithValue("@userneu", "Majesty-MDE-Service");
                                _dotNetQueryManager.ExecuteCommand(bdeInsertCommand);
                            }

                        }
                        #endregion
                        // Only a real change is written. If the derived state equals the current
                        // one, or is -1, both tables stay as they are. An operation without a
                        // state (-1) and a derived Produktion gets both updates.
                        if (bdeAktuelleId != Guid.Empty && (neuerBdeZustand > -1 && neuerBdeZustand != bdeAktuellerZustand))
                        {
                            // Records with state 20 are never overwritten, so a delivered record
                            // keeps its state even if the machine data reports something else. A
                            // record without a state, such as one made above, gets one.
                            var bdeUpdateCmd = new SqlCommand("UPDATE tab_Betriebsdatenerfassung SET ZUSTAND=@zustand, DATUMEDIT=@datumedit, USEREDIT=@useredit WHERE ID=@bdeid AND (zustand IS NULL OR zustand != 20)");
                            bdeUpdateCmd.Parameters.AddWithValue("@zustand", neuerBdeZustand);
                            bdeUpdateCmd.Parameters.AddWithValue("@bdeid", bdeAktuelleId);
                            bdeUpdateCmd.Parameters.AddWithValue("@datumedit", DateTime.Now);
                            bdeUpdateCmd.Parameters.AddWithValue("@useredit", "Majesty-MDE-Service");
                            _dotNetQueryManager.ExecuteCommand(bdeUpdateCmd);

                            // A state with no row in the lookup is written to IDBDEZustand as
                            // Guid.Empty.
                            Guid arbeitsgangZustand;
                            if (!arbeitsgangZustaende.TryGetValue(neuerBdeZustand, out arbeitsgangZustand))
                                arbeitsgangZustand = Guid.Empty;

                            // The subquery protects operations whose state row has ZUSTAND 20. An
                            // operation without a state (IDBDEZUSTAND NULL) is updated too.
                            var arbeitsplanbaUpdateCmd = new SqlCommand("UPDATE tab_ArbeitsplanBA SET DATUMEDIT=@datumedit,IDBDEZustand=@idbdezustand WHERE ID=@arbeitsplanbaid AND (IDBDEZUSTAND IS NULL OR IDBDEZUSTAND NOT IN (SELECT ID FROM tab_Arbeitsgang_Zustand WHERE zustand = 20))");
                            arbeitsplanbaUpdateCmd.Parameters.AddWithValue("@datumedit", DateTime.Now);
                            arbeitsplanbaUpdateCmd.Parameters.AddWithValue("@arbeitsplanbaid", arbeitsplanbaId);
                            arbeitsplanbaUpdateCmd.Parameters.AddWithValue("@idbdezustand", arbeitsgangZustand);
                            _dotNetQueryManager.ExecuteCommand(arbeitsplanbaUpdateCmd);

                            // Logs order, position, old state and new state only when a state
                            // change was sent.
                            Logmanager.LogArbgangZustand(string.Format("BA: {0} Pos: {1} MJ-Zustand:{2} Neuer Zustand: {3}", offenerArbeitsgang["BETAUFNR"], offenerArbeitsgang["POSITIONSNUMMER"], bdeAktuellerZustand, neuerBdeZustand));
                        }

                        // Only a differing value is written, so an unchanged quantity causes no
                        // update.
                        if (bdeAktuelleId != Guid.Empty && Menge2BdeGutmenge)
                        {
                            var bdeUpdateGutmenge = new SqlCommand("UPDATE tab_ArbeitsplanBA SET BDEGutmenge=@gutmenge WHERE ID=@arbeitsplanbaid AND BDEGutmenge!=@gutmenge");
                            bdeUpdateGutmenge.Parameters.AddWithValue("@gutmenge", mdeFertigungAuftragItem.Gutmenge);
                            bdeUpdateGutmenge.Parameters.AddWithValue("@arbeitsplanbaid", arbeitsplanbaId);
                            _dotNetQueryManager.ExecuteCommand(bdeUpdateGutmenge);
                        }
                        // The same good quantity goes into the BDE record and the operation, each
                        // only when it differs or is NULL. DATUMEDIT therefore changes only
                        // together with the value.
                        if (bdeAktuelleId != Guid.Empty && Menge2Zaehlerstand)
                        {
                            var bdeUpdateZaehlerstand = new SqlCommand("UPDATE tab_Betriebsdatenerfassung SET ZAEHLERSTAND=@zaehlerstand, DATUMEDIT=@datumedit, USEREDIT=@useredit WHERE ID=@bdeid AND (ZAEHLERSTAND!=@zaehlerstand OR ZAEHLERSTAND IS NULL)");
                            bdeUpdateZaehlerstand.Parameters.AddWithValue("@zaehlerstand", mdeFertigungAuftragItem.Gutmenge);
                            bdeUpdateZaehlerstand.Parameters.AddWithValue("@bdeid", bdeAktuelleId);
                            bdeUpdateZaehlerstand.Parameters.AddWithValue("@datumedit", DateTime.Now);
                            bdeUpdateZaehlerstand.Parameters.AddWithValue("@useredit", "Majesty-MDE-Service");
                            _dotNetQueryManager.ExecuteCommand(bdeUpdateZaehlerstand);

                            var arbeitsplanbaUpdateZaehlerstand = new SqlCommand("UPDATE tab_ArbeitsplanBA SET MDEZaehlerstand=@zaehlerstand, DATUMEDIT=@datumedit WHERE ID=@arbeitsplanbaid AND (MDEZaehlerstand!=@zaehlerstand OR MDEZaehlerstand IS NULL)");
                            arbeitsplanbaUpdateZaehlerstand.Parameters.AddWithValue("@zaehlerstand", mdeFertigungAuftragItem.Gutmenge);
                            arbeitsplanbaUpdateZaehlerstand.Parameters.AddWithValue("@arbeitsplanbaid", arbeitsplanbaId);
                            arbeitsplanbaUpdateZaehlerstand.Parameters.AddWithValue("@datumedit", DateTime.Now);
                            _dotNetQueryManager.ExecuteCommand(arbeitsplanbaUpdateZaehlerstand);
                        }
                        // Inserts only the keys and audit fields. The update that follows fills
                        // the figures, because a NULL MENGE satisfies its WHERE clause.
                        if (mdeId == Guid.Empty)
                        {
                            mdeId = Guid.NewGuid();
                            var mdeInsertCommand = new SqlCommand("INSERT INTO tab_Maschinendatenerfassung (DATUM, ID, IDARBEITSPLANBA, DATUMNEU, DATUMEDIT, USEREDIT, USERNEU) VALUES (@datum, @id, @idarbeitsplanba, @datumneu, @datumedit, @useredit, @userneu)");
                            mdeInsertCommand.Parameters.AddWithValue("@datum", DateTime.Now);
                            mdeInsertCommand.Parameters.AddWithValue("@id", mdeId);
                            mdeInsertCommand.Parameters.AddWithValue("@idarbeitsplanba", arbeitsplanbaId);
                            mdeInsertCommand.Parameters.AddWithValue("@datumneu", DateTime.Now);
                            mdeInsertCommand.Parameters.AddWithValue("@datumedit", DateTime.Now);
                            mdeInsertCommand.Parameters.AddWithValue("@useredit", "Majesty-MDE-Service");
                            mdeInsertCommand.Parameters.AddWithValue("@userneu", "Majesty-MDE-Service");
                            _dotNetQueryManager.ExecuteCommand(mdeInsertCommand);
                        }
                        // The update runs only when quantity or piece time changed or is NULL.
                        // Scrap and setup time are written only together with such a change, so a
                        // change in scrap alone is not stored.
                        var mdeUpdateCommand = new SqlCommand("UPDATE tab_Maschinendatenerfassung SET MENGE=@menge, AUSSCHUSS=@ausschuss, RUESTZEIT=@ruestzeit, STUECKZEIT=@stueckzeit, DATUMEDIT=@datumedit, USEREDIT=@useredit WHERE id=@mdeid AND (MENGE != @menge OR MENGE IS NULL OR STUECKZEIT!=@stueckzeit OR STUECKZEIT IS NULL)");
                        mdeUpdateCommand.Parameters.AddWithValue("@menge", mdeFertigungAuftragItem.Gutmenge);
                        mdeUpdateCommand.Parameters.AddWithValue("@ausschuss", mdeFertigungAuftragItem.Ausschuss);
                        mdeUpdateCommand.Parameters.AddWithValue("@ruestzeit", mdeFertigungAuftragItem.Ruestzeit);
                        mdeUpdateCommand.Parameters.AddWithValue("@stueckzeit", mdeFertigungAuftragItem.Stueckzeit);
                        mdeUpdateCommand.Parameters.AddWithValue("@mdeid", mdeId);
                        mdeUpdateCommand.Parameters.AddWithValue("@datumedit", DateTime.Now);
                        mdeUpdateCommand.Parameters.AddWithValue("@useredit", "Majesty-MDE-Service");
                        _dotNetQueryManager.ExecuteCommand(mdeUpdateCommand);
                    }
                }
            }

            // Cleared after the loop and before the final log entry.
            IsBusy = false;

            mdeFertigungAuftragDic.Clear();
            // The duration is logged as fractional minutes, for example 90 seconds gives 1.5.
            Logmanager.LogAccess(string.Format("Ende MDEAbgleich. Dauer: {0} Minuten", (DateTime.Now - start).TotalMinutes));
        }

        /// <summary>
        /// Returns actual seconds per piece, keyed like the order dictionary. Without
        /// IstStueckzeitAusFertigungAuftrag, the newest shift record (the highest Satz Nr) of each
        /// order and step is used. With it, the last row read per key wins. Values that cannot be
        /// parsed count as 0.
        /// </summary>
        private Dictionary<string, double> GetIstStueckzeitenFromMde()
        {
            // Keys use the same "order-step" format as the order dictionary, so
            // LoadMdeFertigungAuftragDict can look up times by its own key.
            var result = new Dictionary<string, double>();
            string query;
            if (!IstStueckzeitAusFertigungAuftrag)
            {
                // The subquery picks the highest Satz Nr in each order and step group, and the
                // outer query keeps the rows whose Satz Nr is among those values.
                query = "SELECT [Auftr Nr], [Arbg Nr], [Ist sec/St] as 'ist_sec_st' FROM [Fertigung Schicht] WHERE [Satz Nr] IN (SELECT MAX([Satz Nr]) FROM [Fertigung Schicht] GROUP BY [Auftr Nr], [Arbg Nr])";

            }
            else
            {
                query = "SELECT [Auftr Nr], [Arbg Nr], [Ist sec/St] as 'ist_sec_st' FROM [Fertigung Auftrag]";
            }
            using (var stueckzeitenDataTable = _mdeDataManager.GetMdeDatatableByQuery(query))
            {
                foreach (DataRow foundRow in stueckzeitenDataTable.Rows)
                {
                    var compositeKey = string.Format("{0}-{1}", foundRow["Auftr Nr"], foundRow["Arbg Nr"]);


                    double stueckzeit;
                    if (!double.TryParse(foundRow["ist_sec_st"].ToString(), out stueckzeit))
                        stueckzeit = 0;

                    // The indexer overwrites an existing key instead of throwing, which is how the
                    // last row read wins.
                    result[compositeKey] = stueckzeit;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the state of the newest BDE record by DATUM. The result is -1 when the operation
        /// has no BDE record or its ZUSTAND is NULL or not numeric.
        /// </summary>
        private int HoleArbeitsgangLiveZustand(Guid xArbeitsplanId)
        {
            using (var sqlCommand = new SqlCommand("SELECT TOP 1 ZUSTAND  AS 'BDE_AKTUELLERZUSTAND' FROM [tab_Betriebsdatenerfassung] WHERE [IDARBEITSPLANBA] = @arbeitsplanId ORDER BY [tab_Betriebsdatenerfassung].[DATUM] DESC"))
            {
                sqlCommand.Parameters.AddWithValue("@arbeitsplanId", xArbeitsplanId);
                var table = _dotNetQueryManager.GetDatatableByDbCommand(sqlCommand);

                if (table.Rows.Count <= 0)
                    return -1;

                int liveZustand;
                return !int.TryParse(table.Rows[0]["BDE_AKTUELLERZUSTAND"].ToString(), out liveZustand) ? -1 : liveZustand;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted literal in MDE query
        /// text. A null value becomes an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Reads the MDE rows of this order and step in Satz Nr order. Each row resets the result
        /// and derives it again, so only the last row decides. For rows with stop numbers 2 and
        /// then 0, the outcome comes from the row with 0. Returns -1 when no rule applies or there
        /// are no rows.
        /// </summary>
        private int HoleLangfristigerZustandausMde(DataRow offenerArbeitsgang, int xAktuellerBdeZustand)
        {
            int result = -1;
            using (var mdeFertigungAuftragDataTable = _mdeDataManager.GetMdeDatatableByQuery(string.Format("SELECT [Fertigung Auftrag].[Stillstand Nr] as 'StillstandNr', Auftragsplanung.[erledigt j/n] as 'erledigt' FROM [Fertigung Auftrag] LEFT JOIN [Auftragsplanung] ON Auftragsplanung.[Auftr Nr] = [Fertigung Auftrag].[Auftr Nr] AND Auftragsplanung.[Arbg Nr] = [Fertigung Auftrag].[Arbg Nr] WHERE [Fertigung Auftrag].[Auftr Nr] = '{0}' AND [Fertigung Auftrag].[Arbg Nr] = {1} ORDER BY [Fertigung Auftrag].[Satz Nr]", EscapeSqlLiteral(offenerArbeitsgang["BETAUFNR"]), offenerArbeitsgang["POSITIONSNUMMER"])))
            {
                foreach (DataRow mdeFertigungAuftragRow in mdeFertigungAuftragDataTable.Rows)
                {
                    Guid arbeitsplanbaId;
                    if (!Guid.TryParse(offenerArbeitsgang["ID"].ToString(), out arbeitsplanbaId)) continue;

                    // Resets the result per row, so a later row that matches no rule returns -1
                    // even if an earlier row matched.
                    result = -1;

                    // Finished only when the text is exactly "True", which is how a boolean true
                    // column value converts to a string.
                    var finishedArbeitsgang = !string.IsNullOrEmpty(mdeFertigungAuftragRow["erledigt"].ToString()) && mdeFertigungAuftragRow["erledigt"].ToString() == "True";
                    // Counts the machine occupancy rows for this order and step. This query runs
                    // once for every MDE row.
                    var countMaschinenBelegung = _mdeDataManager.GetMdeDatatableByQuery(string.Format("SELECT [Auftr Nr], [Arbg Nr] FROM [Maschinenbelegung] WHERE [Auftr Nr] = '{0}' AND [Arbg Nr] = '{1}'", EscapeSqlLiteral(offenerArbeitsgang["BETAUFNR"]), EscapeSqlLiteral(offenerArbeitsgang["POSITIONSNUMMER"]))).Rows.Count;

                    // A row without a numeric stop number derives no state.
                    int stillstandNummer;
                    // The reset above has already run, so a last row without a numeric stop number
                    // makes the whole method return -1.
                    if (!int.TryParse(mdeFertigungAuftragRow["StillstandNr"].ToString(), out stillstandNummer)) continue;

                    // The first three rules exclude one another, by stop number 2 or 0 and by
                    // occupancy or none. The last two apply only when none of the first three set
                    // a state.
                    if (ZustandRuestenUpdate && (stillstandNummer == 2 && countMaschinenBelegung > 0))
                    {
                        result = (int)BdeZustand.Ruesten;
                    }
                    if (ZustandProduzierenUpdate && stillstandNummer == 0 && countMaschinenBelegung > 0)
                    {
                        result = (int)BdeZustand.Produktion;
                    }
                    if (ZustandFertigenBeendetUpdate && finishedArbeitsgang && countMaschinenBelegung == 0)
                    {
                        result = (int)BdeZustand.AbgelieferteMenge;
                    }
                    // Covers stop numbers other than 0, 1 and 2 while the machine is occupied.
                    if (ZustandProdUnterbrochenGeplantUpdate && result == -1 && stillstandNummer != 2 && stillstandNummer != 1 && stillstandNummer != 0 && countMaschinenBelegung > 0)
                    {
                        result = (int)BdeZustand.ProduktionUnterbrochenUngeplant;
                    }
                    if (ZustandProdUnterbrochenUngeplantUpdate && result == -1 && stillstandNummer == 1 && countMaschinenBelegung > 0)
                    {
                        result = (int)BdeZustand.ProduktionUnterbrochenUngeplant;
                    }

                    // Checked after the MDE rules. An operation with no BDE state gets no state
                    // from those rules, and with a live state of 18 or more Mjbde suppresses any
                    // change.
                    var mjzustand = HoleArbeitsgangLiveZustand(arbeitsplanbaId);
                    if (mjzustand == -1)
                        result = -1;
                    if (Mjbde && mjzustand >= 18)
                        result = -1;
                    // Runs after the live-state checks, so an operation that is not finished and
                    // not occupied gets Storniert even when it has no BDE record.
                    if (!Mjbde && !finishedArbeitsgang && countMaschinenBelegung == 0)
                    {
                        result = (int)BdeZustand.Storniert;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loads open operations with order number, position, resource, MDE record ID, current
        /// state number and the ID of the newest BDE record by DATUM.
        /// </summary>
        private DataTable LoadOffeneArbeitsgaengeDataTable()
        {
            DataTable dataTable;
            using (var commandAllePlaene = new SqlCommand())
            {
                var query = "SELECT [tab_ArbeitsplanBA].[ID], [tab_ArbeitsplanBA].[POSITIONSNUMMER], [tab_Betriebsauftrag].[NUMMER] as 'BETAUFNR', [tab_ArbeitsplanBA].[IDPRODUKTIONSRESSOURCE], [tab_ArbeitsplanBA].[IDPRODUKTIONSRESSOURCENGRUPPE], ";
                query += "[tab_Arbeitsgang].[KUERZEL], [tab_ArbeitsplanBA].[STUECKZEITPRO], [tab_Maschinendatenerfassung].[ID] AS 'MDE_ID', [tab_Arbeitsgang_Zustand].[ZUSTAND] AS 'BDE_AKTUELLERZUSTAND', ";
                query += "[tab_ArbeitsplanBA].[DIVISOR], ";
                // This ID is the record that StartMdeAbgleichDotNet updates with state and counter
                // values.
                query += "(SELECT TOP 1 ID FROM [tab_Betriebsdatenerfassung] WHERE [IDARBEITSPLANBA] = [tab_ArbeitsplanBA].[ID] ORDER BY [tab_Betriebsdatenerfassung].[DATUM] DESC) AS 'BDE_AKTUELLEID' ";
                query += "FROM [tab_ArbeitsplanBA] ";

                query += "LEFT JOIN [tab_Betriebsauftrag] ON ([tab_Betriebsauftrag].[ID] = [tab_ArbeitsplanBA].[IDBETRIEBSAUFTRAG]) ";
                query += "LEFT JOIN [tab_Arbeitsgang] ON ([tab_Arbeitsgang].[ID] = [tab_ArbeitsplanBA].[IDARBEITSGANG]) ";
                query += "LEFT JOIN [tab_Maschinendatenerfassung] ON ([tab_Maschinendatenerfassung].[IDARBEITSPLANBA] = [tab_ArbeitsplanBA].[ID]) ";
                query += "LEFT JOIN [tab_Arbeitsgang_Zustand] ON ([tab_Arbeitsgang_Zustand].[ID] = [tab_ArbeitsplanBA].[IDBDEZUSTAND]) ";

                query += "WHERE [tab_ArbeitsplanBA].[MASCHINENDATENERFASSUNGAKTIV] = 1 AND [tab_Betriebsauftrag].[STATUS] != 'FertigGemeldet'";
                commandAllePlaene.CommandText = query;
                dataTable = _dotNetQueryManager.GetDatatableByDbCommand(commandAllePlaene);
            }
            // The caller disposes the table through its using block.
            return dataTable;
        }

        /// <summary>
        /// Builds one item per order and operation from the summed machine data. A NULL Gutmenge or
        /// Ruestzeit sum counts as 0. A scrap sum that cannot be parsed keeps the item's default
        /// value.
        /// </summary>
        private Dictionary<string, MdeFertigungAuftragItem> LoadMdeFertigungAuftragDict()
        {
            // Piece times are loaded first so that each summed row can pick up its time by key.
            var istStueckzeitDic = GetIstStueckzeitenFromMde();
            using (var mdeFertigungAuftragDataTable = _mdeDataManager.GetMdeDatatableByQuery("SELECT [Auftr Nr] as 'aufnr',[Arbg Nr] as 'arbgangnr', SUM([St Gesamt Ist]) as 'sum_gesamtist', SUM([Ausschuß Gesamt]) as 'sum_gesamtausschuss', SUM([laufzeit gesamt ist]) as 'sum_laufzeit_gesamt_ist', SUM([stillstandszeit 2]) as 'sum_stillstandszeit_2' FROM [Fertigung Auftrag] GROUP BY [Auftr Nr], [Arbg Nr]"))
            {
                var result = new Dictionary<string, MdeFertigungAuftragItem>();

                // The key is built from the converted order and step values, so a row's key must
                // match the "order-position" key built from the production tables.
                foreach (DataRow mdeFertigungAuftragRow in mdeFertigungAuftragDataTable.Rows)
                {
                    double stueckzeit;
                    if (!istStueckzeitDic.TryGetValue(string.Format("{0}-{1}", mdeFertigungAuftragRow["aufnr"], mdeFertigungAuftragRow["arbgangnr"]), out stueckzeit))
                    {
                        stueckzeit = 0;
                    }
                    
                    // Converts seconds to minutes rounded to two places: 95 s gives 1.58. An order
                    // and step with no piece time gets 0.
                    stueckzeit = Math.Round(stueckzeit / 60, 2);

                    var mdeFertigungAuftragItem = new MdeFertigungAuftragItem
                    {
                        Betaufnr = mdeFertigungAuftragRow["aufnr"].ToString(),
                        Arbposnr = mdeFertigungAuftragRow["arbgangnr"].ToString(),
                        Gutmenge = mdeFertigungAuftragRow["sum_gesamtist"] is DBNull ? 0 : double.Parse(mdeFertigungAuftragRow["sum_gesamtist"].ToString()),
                        Stueckzeit = stueckzeit,
                        Ruestzeit = mdeFertigungAuftragRow["sum_stillstandszeit_2"] is DBNull ? 0 : double.Parse(mdeFertigungAuftragRow["sum_stillstandszeit_2"].ToString())
                    };

                    // A NULL or non-numeric scrap sum leaves Ausschuss at its default value.
                    double ausschussmenge;
                    if (double.TryParse(mdeFertigungAuftragRow["sum_gesamtausschuss"].ToString(), out ausschussmenge))
                    {
                        mdeFertigungAuftragItem.Ausschuss = ausschussmenge;
                    }
                    if (result.ContainsKey(mdeFertigungAuftragItem.Betaufnr + "-" + mdeFertigungAuftragItem.Arbposnr))
                    {
                        result.Remove(mdeFertigungAuftragItem.Betaufnr + "-" + mdeFertigungAuftragItem.Arbposnr);   //Replaces item, if key exists. (which should not be happened because of using Group By command)
                        Logmanager.LogError("mdeFertigungAuftragDic key exists, but removed: " + mdeFertigungAuftragItem.Betaufnr + "-" + mdeFertigungAuftragItem.Arbposnr);
                    }
                    // GROUP BY gives one row per order and step, but keys are built from converted
                    // text, so two groups could still produce the same key. In that case the later
                    // row replaces the earlier one and the replacement is logged.
                    result.Add(mdeFertigungAuftragItem.Betaufnr + "-" + mdeFertigungAuftragItem.Arbposnr, mdeFertigungAuftragItem);
                }

                // Both lookups are cleared after use. The returned dictionary is cleared by
                // StartMdeAbgleichDotNet at the end of the run.
                mdeFertigungAuftragDataTable.Clear();
                istStueckzeitDic.Clear();
                return result;
            }
        }
    }
}
