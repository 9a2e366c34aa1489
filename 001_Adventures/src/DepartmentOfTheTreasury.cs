/*
 * Runs an empire's treasury: it holds the bank account and the dust pool, applies the tax rate and
 * approval levels as simulation descriptors, and takes tax and money-transfer orders from the
 * player controller. Bind registers the order processors and event handlers, applies the current
 * tax step and loads the bailiff data, so BeginTurn and EndTurn rely on it having run first. At
 * pass 0 of EndTurn the approval steps are refreshed, the bailiff runs, the net income is added to
 * the bank account and its positive part to the dust pool, and approval is refreshed again. When
 * net income plus the bank account is below MoneyNetLimitToStop, the bailiff tries in turn a
 * better tax rate, cancelling dust-paying treaties, the distrainee table and firing heroes,
 * stopping once the balance recovers. What it changed is gathered in a BailiffResume and mailed to
 * the empire.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;


public class DepartmentOfTheTreasury : Agency, IXmlSerializable
{
    /// <summary>
    /// Static, so one threshold is shared by every treasury instance; the bailiff acts only while
    /// net income plus bank account is below it.
    /// </summary>
    public static float MoneyNetLimitToStop = 0;

    public event EventHandler BankAccountChanged;

    #region MovingBailiff

    /// <summary>
    /// Records what one bailiff run changed and packs it into a single mail. NewTax of -1 means the
    /// tax rate was left unchanged.
    /// </summary>
    public class BailiffResume
    {
        public BailiffResume()
        {
            NewTax              = -1;
            SoldBuildings       = new Dictionary<StarSystem, List<string>>();
            SoldFleetShips      = new Dictionary<StaticString, List<ShipDesign>>();
            SoldHangarShips     = new Dictionary<StarSystem, List<ShipDesign>>();
        }

        public float                                            NewTax              { get; set; }
        public Dictionary<StarSystem, List<string>>             SoldBuildings       { get; set; }
        public Dictionary<StarSystem, List<ShipDesign>>         SoldHangarShips     { get; set; }
        public Dictionary<StaticString, List<ShipDesign>>       SoldFleetShips      { get; set; }

        /// <summary>
        /// Called before and after each bailiff run so a resume never carries entries from an
        /// earlier turn.
        /// </summary>
        public void Clear()
        {
            NewTax              = -1;
            SoldBuildings.Clear();
            SoldFleetShips.Clear();
            SoldHangarShips.Clear();
        }

        public void AddSoldBuilding(StarSystem starSystem, string constructibleName)
        {
            if (!SoldBuildings.ContainsKey(starSystem))
                SoldBuildings.Add(starSystem, new List<string>());

            SoldBuildings[starSystem].Add(constructibleName);
        }

        /// <summary>
        /// A ship with both a fleet and a star system is recorded under both maps, so it appears in
        /// both the fleet and the hangar sections of the mail.
        /// </summary>
        public void AddSoldShip(Ship ship)
        {
            if (ship.Fleet != null)
            {
                if (!SoldFleetShips.ContainsKey(ship.Fleet.Name))
                    SoldFleetShips.Add(ship.Fleet.Name, new List<ShipDesign>());
                SoldFleetShips[ship.Fleet.Name].Add(ship.ShipDesign);
            }
            if (ship.StarSystem != null)
            {
                if (!SoldHangarShips.ContainsKey(ship.StarSystem))
                    SoldHangarShips.Add(ship.StarSystem, new List<ShipDesign>());
                SoldHangarShips[ship.StarSystem].Add(ship.ShipDesign);
            }
        }

        /// <summary>
        /// Sends nothing when the empire has no player controller or when nothing was changed. The
        /// body is "tax,buildings,hangar,fleet", and the mail goes from the empire's index to that
        /// same index.
        /// </summary>
        public void SendMail(Empire empire)
        {
            if (empire.Player.PlayerController == null)
                return;
            
            if (NewTax != -1 || SoldBuildings.Count != 0 || SoldFleetShips.Count != 0 || SoldHangarShips.Count != 0)
            {
                string body = string.Format("{0},{1},{2},{3}",
                                            NewTax.ToString("R"), BuildingsBody(), HangarShipsBody(), FleetShipsBody());

                Mail mail = new Mail(empire.Index, empire.Index, "Event.BailiffResume", body);
                empire.Player.PlayerController.Mailbox.Send(mail);
            }
        }

        /// <summary>
        /// Groups are joined by ';' and the items in a group by ':'. For example, system 3 losing
        /// "A" and "B" and system 7 losing "C" gives "3:A:B;7:C".
        /// </summary>
        private string BuildingsBody()
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<StarSystem, List<string>> keyPair in SoldBuildings)
            {
                StarSystem              starSystem              = keyPair.Key;
                List<string>            constructibleNames      = keyPair.Value;

                if (builder.Length > 0)
                    builder.Append(";");
                builder.Append(starSystem.Index);
                for (int i = 0; i < constructibleNames.Count; i++)
                {
                    builder.Append(":");
                    builder.Append(constructibleNames[i]);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Same layout as the buildings section, keyed by star system index and listing each sold
        /// design's user-friendly name.
        /// </summary>
        private string HangarShipsBody()
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<StarSystem, List<ShipDesign>> keyPair in SoldHangarShips)
            {
                StarSystem                              starSystem       = keyPair.Key;
                List<ShipDesign>                        shipDesigns      = keyPair.Value;

                if (builder.Length > 0)
                    builder.Append(";");
                builder.Append(starSystem.Index);
                for (int i = 0; i < shipDesigns.Count; i++)
                {
                    builder.Append(":");
                    builder.Append((string)shipDesigns[i].UserFriendlyName);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Same layout again, but each group starts with the fleet name instead of a system index.
        /// </summary>
        private string FleetShipsBody()
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<StaticString, List<ShipDesign>> keyPair in SoldFleetShips)
            {
                StaticString                    fleetName       = keyPair.Key;
                List<ShipDesign>                shipDesigns     = keyPair.Value;

                if (builder.Length > 0)
                    builder.Append(";");
                builder.Append((string)fleetName);
                for (int i = 0; i < shipDesigns.Count; i++)
                {
                    builder.Append(":");
                    builder.Append((string)shipDesigns[i].UserFriendlyName);
                }
            }
            return builder.ToString();
        }
    }

    #endregion

    public static class Orders
    {
        public static StaticString ChangeTax = new StaticString("ChangeTax");
        public static StaticString TransferMoney = new StaticString("TransferMoney");
    }

    private const string EmpireApprovalLimitsKey = "/Game/Empire/Agencies/DepartmentOfTheTreasury/EmpireApprovalSteps/Limits";
    private const string EmpireApprovalDescriptorsKey = "/Game/Empire/Agencies/DepartmentOfTheTreasury/EmpireApprovalSteps/Descriptors";

    private const string StarSystemApprovalLimitsKey = "/Game/Empire/Agencies/DepartmentOfTheTreasury/StarSystemApprovalSteps/Limits";
    private const string StarSystemApprovalDescriptorsKey = "/Game/Empire/Agencies/DepartmentOfTheTreasury/StarSystemApprovalSteps/Descriptors";

    private const string TaxLimitsKey = "/Game/Empire/Agencies/DepartmentOfTheTreasury/TaxSteps/Limits";
    private const string TaxDescriptorsKey = "/Game/Empire/Agencies/DepartmentOfTheTreasury/TaxSteps/Descriptors";
    /// <summary>
    /// TaxComponent raises the rate from TaxMin to TaxMax in steps of TaxStep, so it refreshes the
    /// empire at most 20 times.
    /// </summary>
    public const float TaxStep = 5.0f;
    public const float TaxMax = 100.0f;
    public const float TaxMin = 0.0f;


    /// <summary>
    /// Bailiff rules from the BailiffDistrainee datatable, sorted by Index in LoadBailiff and run
    /// in that order.
    /// </summary>
    private List<BailiffDistrainee>                         distrainees;

    private SimulationObjectProperty                        moneyNetProperty;
    private BailiffResume                                   currentBailiffResume;

    private IDatatable<SimulationObjectDescriptor>          descriptorDatatable;

    /// <summary>
    /// Maps an approval limit to the descriptor applied up to that limit; SortedList keeps the keys
    /// in ascending order, and ApplyApprovalDescriptor relies on that.
    /// </summary>
    private SortedList<int, SimulationObjectDescriptor>     empireApprovalSteps;

    private SortedList<int, SimulationObjectDescriptor>     starSystemApprovalSteps;

    private SortedList<int, SimulationObjectDescriptor>     taxSteps;

    private const string TaxRateKey = "/Game/Empire/Agencies/DepartmentOfTheTreasury/TaxRate";

    private float                                           taxRate;
    /// <summary>
    /// Integer tax key whose descriptor is currently applied. -1 means none is applied yet, so the
    /// first RefreshTax always acts.
    /// </summary>
    private int                                             lastTaxRate;

    public DepartmentOfTheTreasury()
    {
        this.empireApprovalSteps       = new SortedList<int, SimulationObjectDescriptor>();
        this.starSystemApprovalSteps    = new SortedList<int, SimulationObjectDescriptor>();
        this.taxSteps                   = new SortedList<int, SimulationObjectDescriptor>();

        this.taxRate                    = 50.0f;
        this.lastTaxRate                = -1;

        this.economicVictoryFactor = 1f;

        this.distrainees                = new List<BailiffDistrainee>();

        // The descriptor datatable has to be fetched before ParseSteps runs below, because
        // ParseSteps resolves descriptor names through it.
        this.descriptorDatatable        = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();

        IGameService                gameService                 = _Services.GetService<IGameService>();
        // Each registry value is a ';'-separated list, and the limits and descriptors lists are
        // paired by position.
        string                      recommandedTaxLimits        = gameService.GameInfo.Registry.GetValue(EmpireApprovalLimitsKey);
        string                      gainDescriptors             = gameService.GameInfo.Registry.GetValue(EmpireApprovalDescriptorsKey);
        this.ParseSteps(recommandedTaxLimits, gainDescriptors, ref             this.empireApprovalSteps);

        string                      extractionLimits            = gameService.GameInfo.Registry.GetValue(StarSystemApprovalLimitsKey);
        string                      extractionDescriptors       = gameService.GameInfo.Registry.GetValue(StarSystemApprovalDescriptorsKey);
        this.ParseSteps(extractionLimits, extractionDescriptors, ref this.starSystemApprovalSteps);

        string                      taxLimits                   = gameService.GameInfo.Registry.GetValue(TaxLimitsKey);
        string                      taxDescriptors              = gameService.GameInfo.Registry.GetValue(TaxDescriptorsKey);
        this.ParseSteps(taxLimits, taxDescriptors, ref          this.taxSteps);

        // The registry tax rate, or 50 when it is absent, overrides the default set above. It is
        // stored without calling RefreshTax, so no descriptor is applied until Bind.
        this.taxRate                    = gameService.GameInfo.Registry.GetValue<float>(TaxRateKey, 50.0f);
    }
    #region MovingBailiff

    /// <summary>
    /// Caches the MoneyNet property that the bailiff components read after every refresh, so this
    /// must run before ExecuteBailiff.
    /// </summary>
    private void LoadBailiff()
    {
        this.moneyNetProperty       = Empire.SimulationObject.GetProperty(SimulationObjectProperties.MoneyNet);
        this.currentBailiffResume   = new BailiffResume();

        IDatatable<BailiffDistrainee> datatable = _Datatables.GetDatatable<IDatatable<BailiffDistrainee>>();
        this.distrainees.AddRange(datatable.GetValues());
        this.distrainees.Sort((BailiffDistrainee left, BailiffDistrainee right) =>
        {
            return left.Index.CompareTo(right.Index);
        });
    }

    private AIParametersDatatableElement.AIParameter CreateParameter(string name, float value)
    {
        return new AIParametersDatatableElement.AIParameter()
        {
            SerializableName    = name,
            SerializableValue   = value.ToString()
        };
    }

    /// <summary>
    /// Starts from net income plus bank account. Each stage runs only while the stages before it
    /// report the balance still below the limit, and the mail is sent whatever happened.
    /// </summary>
    private void ExecuteBailiff()
    {
        float playerMoney  = this.moneyNetProperty.Value;
        playerMoney += this.BankAccount;

        this.currentBailiffResume.Clear();
        bool playerWasHappy = playerMoney < MoneyNetLimitToStop;

        if (playerWasHappy)
            playerWasHappy = this.TaxComponent();

        if (playerWasHappy)
            playerWasHappy = this.DiplomacyComponent();

        if (playerWasHappy)
        {
            for (int i = 0; i < this.distrainees.Count; i++)
            {
                // A distrainee returning false means the balance has recovered, so the rest of the
                // table is skipped.
                playerWasHappy = this.distrainees[i].Execute(this.Empire, currentBailiffResume);
                if (!playerWasHappy)
                    break;
            }
        }

        if (playerWasHappy)
            playerWasHappy = this.HeroComponent();

        this.currentBailiffResume.SendMail(this.Empire);
        this.currentBailiffResume.Clear();
    }

    /// <summary>
    /// Resets the tax to 0, then steps up by TaxStep and keeps the rate with the highest net
    /// income. It stops early once net plus bank reaches the limit. For example, if net peaks at a
    /// rate of 35, the rate ends at 35 and NewTax records it. Returns true while the empire is
    /// still short.
    /// </summary>
    private bool TaxComponent()
    {
        float oldTax = this.TaxRate;
        this.TaxRate = 0.0f;
        // This refresh gives the 0% baseline, so bestRate stays 0 when no higher rate improves net
        // income.
        this.Empire.RefreshProperties(true);

        float playerMoney = this.moneyNetProperty.Value;
        float bestRate = 0.0f;
        int refreshCount = 0;

        while (this.TaxRate < TaxMax)
        {
            this.TaxRate += TaxStep;
            this.Empire.RefreshProperties(true);
            float newMoneyBalance = this.moneyNetProperty.Value;
            ++refreshCount;

            if (playerMoney < newMoneyBalance)
            {
                playerMoney = newMoneyBalance;
                bestRate = this.TaxRate;
                // We are now happy.
                if (newMoneyBalance + BankAccount >= MoneyNetLimitToStop)
                    break;
            }
        }

        // Applying the best rate again with a refresh leaves the simulation matching it, because
        // the loop may have ended on a different rate.
        this.TaxRate = bestRate;
        this.Empire.RefreshProperties(true);
        // NewTax is only set when the rate really changed, so SendMail can still skip an otherwise
        // empty resume.
        if (oldTax != this.TaxRate)
            this.currentBailiffResume.NewTax = this.TaxRate;

        return playerMoney + BankAccount < MoneyNetLimitToStop;
    }

    /// <summary>
    /// Cancels every contract whose terms for this empire include a DustPerTurnTerm, refreshing
    /// after each one. It returns false as soon as net plus bank reaches the limit, and true if it
    /// is still short after all partners.
    /// </summary>
    private bool DiplomacyComponent()
    {
        foreach (KeyValuePair<Empire, List<DepartmentOfForeignAffairs.Contract>> keyPair in this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires)
        {
            List<DepartmentOfForeignAffairs.Contract>   contracts       = keyPair.Value;
            for (int i = 0; i < contracts.Count; ++i)
            {
                List<Term> terms    = contracts[i].GetTermsForEmpire(this.Empire);
                bool foundTerm      = false;
                for (int j = 0; j < terms.Count; ++j)
                {
                    if (terms[j] is DustPerTurnTerm)
                    {
                        contracts[i].Cancel(this.Empire);
                        foundTerm   = true;
                        break;
                    }
                }

                if (foundTerm)
                {
                    this.Empire.RefreshProperties(true);
                    if(this.moneyNetProperty.Value + this.BankAccount >= MoneyNetLimitToStop)
                        return false;
                }
            }

            // This per-partner check compares net income plus bank account, like the per-contract
            // check.
            if(this.moneyNetProperty.Value + this.BankAccount >= MoneyNetLimitToStop)
                return false;
         }

        return true;
    }

    /// <summary>
    /// Fires heroes from the lowest CurrentXP upward, refreshing after each, until net plus bank
    /// reaches the limit.
    /// </summary>
    private bool HeroComponent()
    {
        List<Hero>      heroes     = new List<Hero>(this.Empire.DepartmentOfEducation.Heroes);
        heroes.Sort(delegate(Hero left, Hero right)
        {
            int compare = left.GetPropertyValue(SimulationObjectProperties.CurrentXP).CompareTo(right.GetPropertyValue(SimulationObjectProperties.CurrentXP));
            // Ties in XP are broken by ID so the firing order is the same on every run.
            if (compare == 0)
                compare = left.ID.CompareTo(right.ID);
            return compare;
        });

        for (int i = 0; i < heroes.Count; ++i)
        {
            this.Empire.DepartmentOfEducation.FireHero(heroes[i], false);
            this.Empire.RefreshProperties(true);
            if(this.moneyNetProperty.Value + this.BankAccount >= MoneyNetLimitToStop)
                return false;
        }

        return true;
    }

    #endregion

    /// <summary>
    /// Posts a ChangeTax order carrying the rate in round-trip format. The rate itself changes only
    /// when ChangeTaxProcessor handles the order. Returns false without a player controller.
    /// </summary>
    public bool OrderChangeTax(float taxRate)
    {
        if (PlayerController != null)
        {
            PlayerController.PostNewOrder(base.Format(Orders.ChangeTax), string.Format("{0}", taxRate.ToString("R")));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rejects an amount that would leave the bank account negative before posting. For example,
    /// with 30 in the bank, -50 is refused and -30 is accepted.
    /// </summary>
    public bool OrderTransferMoney(float amount)
    {
        if (0.0f > amount + BankAccount)
            return false;

        if (PlayerController != null)
        {
            PlayerController.PostNewOrder(base.Format(Orders.TransferMoney), string.Format("{0}", amount.ToString("R")));
            return true;
        }
        return true;
    }

    /// <summary>
    /// Setting TaxRate through the property calls RefreshTax, so the matching tax descriptor and
    /// approval are updated too. A parse failure is only logged.
    /// </summary>
    private void ChangeTaxProcessor(string name, string parameters)
    {
        try
        {
            float rate	= float.Parse(parameters);
            TaxRate		= rate;
        }
        catch (Exception exception)
        {
            Diagnostics.LogError("[DepartmentOfTheTreasury][Processors] ChangeTaxProcessor: exception caught.", exception.ToString());
        }
    }

    /// <summary>
    /// Goes through TransferMoney, so its harmony-tag and negative-balance checks also apply to
    /// orders.
    /// </summary>
    private void TransferMoneyProcessor(string name, string parameters)
    {
        try
        {
            float amount = float.Parse(parameters);
            TransferMoney(amount);
        }
        catch (Exception exception)
        {
            Diagnostics.LogError("[DepartmentOfTheTreasury][Processors] TransferMoneyProcessor: exception caught.", exception.ToString());
        }
    }

    #region IXmlSerializable

    /// <summary>
    /// Reads the elements in any order and skips unknown ones. TaxRate is written to the field
    /// directly, so no tax descriptor is swapped while loading.
    /// </summary>
    public override void ReadXml(XmlReader reader)
    {
        reader.MoveToContent();
        reader.ReadStartElement("Agency");
        while (reader.NodeType == XmlNodeType.Element)
        {
            switch (reader.Name)
            {
                case "BankAccount":
                    this.BankAccount = float.Parse(reader.ReadElementString("BankAccount"));
                    break;

                case "DustPool":
                    this.DustPool = float.Parse(reader.ReadElementString("DustPool"));
                    break;

                case "TaxRate":
                    // The local properties are refreshed before the new rate is stored.
                    this.Empire.RefreshLocalProperties(false);
                    this.taxRate = float.Parse(reader.ReadElementString("TaxRate"));
                    break;

                default:
                    reader.Skip();
                    break;
            }
        }
        reader.ReadEndElement();
    }

    public override void WriteXml(XmlWriter writer)
    {
        // "R" round-trip formatting lets float.Parse in ReadXml restore the exact values.
        writer.WriteElementString("BankAccount", this.BankAccount.ToString("R"));
        writer.WriteElementString("DustPool", this.DustPool.ToString("R"));
        writer.WriteElementString("TaxRate", this.taxRate.ToString("R"));
    }

    #endregion

    /// <summary>
    /// Every assignment reapplies the tax descriptor and approval through RefreshTax, and
    /// RefreshTax does nothing when the rounded rate equals lastTaxRate.
    /// </summary>
    public float TaxRate
    {
        get { return this.taxRate; }
        set
        {
            this.taxRate = value;
            this.RefreshTax();
        }
    }

    public override string Name
    {
        get
        {
            return "DepartmentOfTheTreasury";
        }
    }

    public float BankAccount
    {
        get;
        private set;
    }

    public float DustPool
    {
        get;
        private set;
    }

    /// <summary>
    /// AI empires get a factor from the registry in RefreshGameSpeedAndDifficulty, while other
    /// empires use 1.
    /// </summary>
    public float EconomicVictoryScore
    {
        get { return this.DustPool * this.economicVictoryFactor; }
    }

    public float PendingMoneyTransfer
    {
        get;
        set;
    }

    /// <summary>
    /// The order processors are registered under the names that OrderChangeTax and
    /// OrderTransferMoney post to. RefreshTax applies the stored tax step, and LoadBailiff prepares
    /// the bailiff for the first EndTurn.
    /// </summary>
    public override bool Bind()
    {
        if (base.Bind())
        {
            Diagnostics.Assert(null != this.PlayerController);
            this.PlayerController.AddOrderProcessor(base.Format(this.Name, Orders.ChangeTax), ChangeTaxProcessor);
            this.PlayerController.AddOrderProcessor(base.Format(this.Name, Orders.TransferMoney), TransferMoneyProcessor);
            this.Empire.DepartmentOfTheInterior.StarSystemsCollectionChanged    += DepartmentOfTheInterior_StarSystemsCollectionChanged;
            this.Empire.Galaxy.BattleReportReceived                             += this.Galaxy_BattleReportReceived;
            this.RefreshTax();
            this.LoadBailiff();
        }

        return true;
    }

    /// <summary>
    /// Removes handlers only when a player controller exists, matching the registrations made in
    /// Bind.
    /// </summary>
    public override void Unbind()
    {
        if (this.PlayerController != null)
        {
            this.PlayerController.RemoveOrderProcessor(base.Format(this.Name, Orders.ChangeTax), ChangeTaxProcessor);
            this.PlayerController.RemoveOrderProcessor(base.Format(this.Name, Orders.TransferMoney), TransferMoneyProcessor);
            this.Empire.DepartmentOfTheInterior.StarSystemsCollectionChanged -= DepartmentOfTheInterior_StarSystemsCollectionChanged;
            this.Empire.Galaxy.BattleReportReceived                          -= this.Galaxy_BattleReportReceived;
        }

        base.Unbind();
    }

    public override bool BeginTurn(int pass)
    {
        if (pass == 0)
            this.RefreshApproval();

        return false;
    }

    /// <summary>
    /// The bailiff runs before moneyNet is read, so its tax and contract changes already count in
    /// this turn's income.
    /// </summary>
    public override bool EndTurn(int pass)
    {
        if (pass == 0)
        {
            this.RefreshApproval();

            this.ExecuteBailiff();

            float moneyNet = this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);

            // Gives max(0, moneyNet). For example, a net of -12 adds 0 to the pool but still takes
            // 12 from the bank account.
            float pool = Mathf.Clamp(moneyNet, 0f, moneyNet);

            this.BankAccount    += moneyNet;
            this.DustPool       += pool;

            this.RefreshApproval();
        }


        // Returns false for pass 0 and for any other non-negative pass.
        return pass < 0;
    }

    /// <summary>
    /// Updates one system's approval step and the empire's step, without going over every other
    /// system the way RefreshApproval does.
    /// </summary>
    public void RefreshStarSystemApproval(StarSystem starSystem)
    {
        this.Empire.RefreshProperties(true);

        this.ApplyApprovalDescriptor(starSystem, this.starSystemApprovalSteps);
        this.ApplyApprovalDescriptor(this.Empire, this.empireApprovalSteps);
        this.Empire.SimulationObject.RefreshProperties();
    }

    public void RefreshEmpireApproval()
    {
        this.RefreshApproval();
    }

    /// <summary>
    /// Refused for empires tagged AffinityHarmony, and refused when the result would be negative.
    /// On success BankAccountChanged is raised.
    /// </summary>
    public bool TransferMoney(float amount)
    {
        if (this.Empire.SimulationObject.Tags.Contains("AffinityHarmony"))
            return false;

        if (0.0f > amount + BankAccount)
            return false;

        this.BankAccount += amount;

        if (this.BankAccountChanged != null)
            this.BankAccountChanged(this, new EventArgs());

        return true;
    }

    public override void RefreshGameSpeedAndDifficulty()
    {
        base.RefreshGameSpeedAndDifficulty();

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(null != gameService.GameInfo);
        Diagnostics.Assert(null != gameService.GameInfo.Registry);
        Registry registry = gameService.GameInfo.Registry;

        // AI empires take their economic victory factor from the registry, and every other player
        // type uses 1.
        if (Empire.EmpirePlayerType == global::Empire.PlayerType.AI)
        {
            float economicVictoryAIFactor;
            if (false == registry.TryGetValue("/Game/Empire/Agencies/DepartmentOfTheTreasury/EconomicVictoryAIFactor", out economicVictoryAIFactor))
            {
                Diagnostics.LogError("EconomicVictoryAIFactor not found in Registry.xml");
            }
            economicVictoryFactor = economicVictoryAIFactor;
        }
        else
        {
            economicVictoryFactor = 1f;
        }
        this.RefreshApproval();
    }

    protected override void Dispose(bool disposing)
    {
        if (!this.Disposed)
        {
            if (disposing)
            {
            }

            this.currentBailiffResume       = null;
            this.descriptorDatatable        = null;
            this.distrainees                = null;
            this.empireApprovalSteps        = null;
            this.moneyNetProperty           = null;
            this.starSystemApprovalSteps    = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Rounds the rate to an int key, so 47.6 uses the step at 48. If no step exists for the new
    /// key, the descriptor of the previous key is removed instead.
    /// </summary>
    private void RefreshTax()
    {
        if (this.lastTaxRate != this.TaxRate)
        {
            SimulationObjectDescriptor descriptor;

            int taxRate = Mathf.RoundToInt(this.TaxRate);
            if (this.taxSteps.TryGetValue(taxRate, out descriptor))
            {
                this.Empire.SwapDescriptor(descriptor, false);
            }
            else if (this.taxSteps.TryGetValue(this.lastTaxRate, out descriptor))
            {
                this.Empire.RemoveDescriptor(descriptor);
            }

            this.lastTaxRate = taxRate;
            // A tax change can move approval, so approval steps are reapplied each time the key
            // changes.
            this.RefreshApproval();
        }
    }

    /// <summary>
    /// Every star system's step is applied before the empire's local properties are refreshed and
    /// its own step is chosen.
    /// </summary>
    private void RefreshApproval()
    {
        this.Empire.RefreshProperties(true);
        foreach (StarSystem starSystem in this.Empire.DepartmentOfTheInterior.StarSystems)
        {
            this.ApplyApprovalDescriptor(starSystem, this.starSystemApprovalSteps);
        }

        this.Empire.RefreshLocalProperties(true);
        this.ApplyApprovalDescriptor(this.Empire, this.empireApprovalSteps);
    }

    /// <summary>
    /// Picks the first step whose limit is at or above the current approval, or the last step if
    /// none is. With limits 20, 50 and 100, approval 35 gets the step at 50 and approval 120 gets
    /// the step at 100. The steps list must not be empty, because Values[0] is read first.
    /// </summary>
    private void ApplyApprovalDescriptor(SimulationObjectWrapper wrapper, SortedList<int, SimulationObjectDescriptor> steps)
    {
        float                           approval        = wrapper.GetPropertyValue(SimulationObjectProperties.Approval);
        SimulationObjectDescriptor      descriptor      = steps.Values[0];
        for (int i = 0; i < steps.Count; i++)
        {
            descriptor = steps.Values[i];
            if (steps.Keys[i] >= approval)
                break;
        }

        wrapper.SwapDescriptor(descriptor, false);
        wrapper.RefreshProperties(false);
    }

    /// <summary>
    /// Splits both lists on ';'. If their lengths differ it warns and uses only the shorter count.
    /// int.Parse throws on a limit that is not a number, and a descriptor name missing from the
    /// datatable skips that pair.
    /// </summary>
    private void ParseSteps(string limits, string descriptors, ref SortedList<int, SimulationObjectDescriptor> steps)
    {
        string[] splitedLimits = limits.Split(';');
        string[] splitedDescriptors = descriptors.Split(';');

        int length = splitedLimits.Length;
        if (splitedLimits.Length != splitedDescriptors.Length)
        {
            Diagnostics.LogWarning("[DepartmentOfTheTreasury] TryParseSteps : Limit length and descriptor length are not equals.");
            length = Mathf.Min(splitedLimits.Length, splitedDescriptors.Length);
        }

        SimulationObjectDescriptor descriptor;
        int key = 0;
        for (int i = 0; i < length; ++i)
        {
            key = int.Parse(splitedLimits[i]);
            if (this.descriptorDatatable.TryGetValue(splitedDescriptors[i], out descriptor))
            {
                SimulationObjectDescriptor dummy;
                if (steps.TryGetValue(key, out dummy))
                    dummy = descriptor;
                else
                    steps.Add(key, descriptor);
            }
        }
    }

    private void DepartmentOfTheInterior_StarSystemsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
    {
        // Only added systems are handled. The new system gets its step, and the empire step is
        // reapplied because the set of systems changed.
        if (e.Action == System.ComponentModel.CollectionChangeAction.Add && e.Element is StarSystem)
        {
            StarSystem starSystem = (e.Element as StarSystem);
            this.ApplyApprovalDescriptor(starSystem, this.starSystemApprovalSteps);
            this.ApplyApprovalDescriptor(this.Empire, this.empireApprovalSteps);
        }
    }

    private void Galaxy_BattleReportReceived(object sender, BattleReport report)
    {
        // The bonus is read from the base value, so only empires with a positive base value react
        // to battles.
        float dustPerCPAfterEncounter = this.Empire.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.DustBonusPerCPAfterEncounter, 0f);
        if (dustPerCPAfterEncounter > 0f)
        {
            Empire empireA  = report.EmpireInfos[0].Empire;
            Empire empireB  = report.EmpireInfos[1].Empire;
            if (this.Empire != empireA && this.Empire != empireB)
            {
                return;
            }

            // Only a win pays out. The bonus is the command points lost by both sides times the
            // per-point rate, so 4 + 6 lost at 2 each gives 20.
            BattleReport.EmpireInfo empireInfo  = this.Empire == empireA ? report.EmpireInfos[0] : report.EmpireInfos[1];
            if (empireInfo.Result == BattleReport.Result.Win)
            {
                float cp            = report.EmpireInfos[0].CommandPointLost;
                cp                  += report.EmpireInfos[1].CommandPointLost;
                float bonusMoney    = cp * dustPerCPAfterEncounter;
                // Goes through TransferMoney, so nothing is added for empires tagged
                // AffinityHarmony.
                this.TransferMoney(bonusMoney);
            }
        }
    }
    private float economicVictoryFactor;
}
