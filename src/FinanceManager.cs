/*
 * Tracks the player's money, workflow capacity and named ratings, all held in one serializable
 * entity that save and load swap in and out. Income and expenses go through AddFunds and
 * WithdrawFunds, which add to per-category daily totals, notify IFinancesObserver listeners and
 * then move the balance. Each registered service provider gets a PendingDailyPayment that
 * GameUpdate ticks every frame; it accrues the provider's cost once per billing period and charges
 * it once per withdrawal period. When the day number advances by exactly one, ratings close their
 * assessment period and the daily totals are cleared. Console cheat commands change money,
 * workflow and ratings through the command manager.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Console;
using DrateLix.Utilities;
using DrateLix.Commands;
using Settings;
using DrateLix;
using Time = DrateLix.Time;

public class FinanceManager : ISaveData, IGameUpdate, IConsoleCommandProvider
{
    /// <summary>
    /// Pairs one service provider with its saved accrual state. The entity object is the same
    /// instance stored in FinanceManagerEntity.pendingDailyPayments, so changes made here are saved
    /// without any copying back.
    /// </summary>
    public class PendingDailyPayment
    {
        [Serializable]
        public class PendingDailyPaymentEntity : GlobalEntity
        {
            /// <summary>
            /// Cost accrued per category since the last withdrawal; a category gets its key at its
            /// first billing tick.
            /// </summary>
            public Dictionary<ExpenceCategory, float> moneyAmount;
            [Obsolete]
            public float elapsedTime;
            /// <summary>
            /// Game-clock deadlines. DateTime.MinValue means unset, and the first Update replaces
            /// it with now plus the period.
            /// </summary>
            public DateTime nextCountCheck;
            public DateTime nextWithdrawal;

            public PendingDailyPaymentEntity()
            {
                moneyAmount = new Dictionary<ExpenceCategory, float>();
            }
        }

        public PendingDailyPaymentEntity entity;

        public IServiceProvider serviceProvider;
        
        /// <summary>
        /// Copied from the provider once at construction, so later changes on the provider are not
        /// seen.
        /// </summary>
        public bool withdrawAtNightTime;

        public PendingDailyPayment(IServiceProvider serviceProvider, PendingDailyPaymentEntity entity, bool withdrawAtNightTime)
        {
            this.withdrawAtNightTime = withdrawAtNightTime;
            this.entity = entity;
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Each call fires at most one billing tick and one withdrawal. Deadlines advance from the
        /// old deadline, not from now, so after a jump of three billing periods the next three
        /// calls each add one period's cost until the deadline passes now again. Billing runs
        /// before withdrawal, so when both fall due in the same call the newly accrued cost is
        /// charged straight away.
        /// </summary>
        public void Update(FinanceManager manager, float deltaTime)
        {
            if (entity.nextCountCheck == DateTime.MinValue)
            {
                entity.nextCountCheck = Time.TimeManager.Now.AddSeconds(serviceProvider.BillingPeriod);
            }

            if (entity.nextWithdrawal == DateTime.MinValue)
            {
                entity.nextWithdrawal = Time.TimeManager.Now.AddSeconds(serviceProvider.WithdrawalPeriod);
            }
            
            if (Time.TimeManager.Now > entity.nextCountCheck)
            {
                entity.nextCountCheck = entity.nextCountCheck.AddSeconds(serviceProvider.BillingPeriod);
                foreach (ExpenceCategory expenceCategory in serviceProvider.expenceCategories)
                {
                    float moneyForThisEvent;
                    entity.moneyAmount.TryGetValue(expenceCategory, out moneyForThisEvent);
                    entity.moneyAmount[expenceCategory] = moneyForThisEvent
                        + serviceProvider.GetCostOfProvidedServices(expenceCategory, serviceProvider.BillingPeriod);
                }
            }


            if (Time.TimeManager.Now > entity.nextWithdrawal)
            {
                entity.nextWithdrawal = entity.nextWithdrawal.AddSeconds(serviceProvider.WithdrawalPeriod);
                WithdrawPayment(manager);
            }
        }

        /// <summary>
        /// Only categories that already have an accrued entry are touched. The entry is zeroed
        /// whether or not it was charged, so for a provider that does not withdraw at night, cost
        /// due at a night-time withdrawal is dropped, not carried over.
        /// </summary>
        void WithdrawPayment(FinanceManager fm)
        {
            foreach (ExpenceCategory expenceCategory in serviceProvider.expenceCategories)
            {
                float moneyForThisEvent;
                if (entity.moneyAmount.TryGetValue(expenceCategory, out moneyForThisEvent))
                {
                    if (!DayNight.nightTime || withdrawAtNightTime)
                    {
                        fm.WithdrawFunds(moneyForThisEvent, expenceCategory);
                    }
                    entity.moneyAmount[expenceCategory] = 0;
                }
            }

        }

        /// <summary>
        /// Restarts only the billing deadline; the withdrawal deadline and the amounts already
        /// accrued stay as they are.
        /// </summary>
        public void ResetTimer()
        {
            entity.nextCountCheck = Time.TimeManager.Now.AddSeconds(serviceProvider.BillingPeriod);
        }
    }

    /// <summary>
    /// Running score that each new assessment pulls part of the way toward it. Inputs are scaled by
    /// 100 before being compared with the score, and the step is divided by the number of
    /// assessments counted in the previous period, capped at defaultAssessment.
    /// </summary>
    [Serializable]
    public class Rating
    {
        public float rating;

        //Assessment = кол-во учитываемых оценок 
        public int ratingAssessmentCount;
        public int currentAssessmentCount;
        public int defaultAssessment;
        public Rating(float defaultRating, int defaultAssessment)
        {
            rating = defaultRating;
            currentAssessmentCount = 1;
            // Both counts fall back to 1 for zero or negative input, so the division in AddRating
            // never divides by zero.
            ratingAssessmentCount = defaultAssessment > 0 ? defaultAssessment : 1;
            this.defaultAssessment = defaultAssessment > 0 ? defaultAssessment : 1;
        }

        /// <param name="newRating">Новая оценка от 0 до 1</param>
        public void AddRating(float newRating, float rateWeight)
        {
            // Example: rating 50 and newRating 0.8, which becomes 80; with rateWeight 0.5 and
            // ratingAssessmentCount 5 the delta is (80 - 50) * 0.5 / 5 = 3, giving 53.
            newRating *= 100;
            //Вычисляем прибавку для рейтинга
            //1.(newRating - rating) - расстояние от текущего рейтинга до новой оценки
            //2. ( * rateWeight)  - множим на вес новой оценки (0.1 будет дельта в 10, 0.5 = 5, а 1.0 = 1)
            //3. (/ ratingAssessment)  - затем делим на кол-во учитываемых оценок(count)
            float deltaRating = ((newRating - rating) * rateWeight) / ratingAssessmentCount;

            //Теперь третий параметр в зависимости от количества оценок за день, если их было меньше чем count,
            //то дельта будет больше чем ((newRating - rating) * rateWeight)
            rating += deltaRating;
            currentAssessmentCount++;
        }

        public void AdjustDirectly(float adjustment)
        {
            rating += adjustment;
        }

        /// <summary>
        /// Runs at day change. The divisor for the next period becomes this period's assessment
        /// count, kept between 1 and defaultAssessment. With defaultAssessment 10 and only 4
        /// assessments today, each step tomorrow is divided by 4, so a quiet day makes the next
        /// day's rating move faster.
        /// </summary>
        public void AssessmentPeriodChanged()
        {
            ratingAssessmentCount = Math.Max(1, Math.Min(defaultAssessment, currentAssessmentCount));
            currentAssessmentCount = 0;
        }

        /// <summary>
        /// Leaves ratingAssessmentCount unchanged, so the step size stays as the last period change
        /// set it.
        /// </summary>
        public void ResetTo(float newRating)
        {
            rating = newRating;
            currentAssessmentCount = 0;
        }
    }



    /// <summary>
    /// All persisted finance state. currentWorkFlow is not stored here; it is recomputed from
    /// baseWorkFlow and the two bonus lists.
    /// </summary>
    [Serializable]
    public class FinanceManagerEntity : GlobalEntity
    {
        public float playerBalance;
        /// <summary>
        /// Flat workflow bonuses, summed onto baseWorkFlow.
        /// </summary>
        public List<int> bonuses = new List<int>();

        public int baseWorkFlow;
        public int workFlowCost;

        public int today;

        public Dictionary<string, FinanceManager.Rating> ratings;
        public Dictionary<string, PendingDailyPayment.PendingDailyPaymentEntity> pendingDailyPayments;
        public Dictionary<ExpenceCategory, float> dailyExpences;
        public Dictionary<IncomeCategory, float> dailyIncome;

        /// <summary>
        /// Percentage bonuses, summed and applied after the flat ones; the load code replaces a
        /// null list with an empty one.
        /// </summary>
        public List<int> bonusesMult = new List<int>();

        public FinanceManagerEntity()
        {
            ratings = new Dictionary<string, Rating>();
            pendingDailyPayments = new Dictionary<string, PendingDailyPayment.PendingDailyPaymentEntity>();
            dailyExpences = new Dictionary<ExpenceCategory, float>();
            dailyIncome = new Dictionary<IncomeCategory, float>();
        }

        public void AddBonus(int amount)
        {
            bonuses.Add(amount);
        }

        public void AddBonusMult(int amount)
        {
            bonusesMult.Add(amount);
        }
    }

    public FinanceManagerEntity entity;
    public Dictionary<string, Rating> ratings
    {
        get
        {
            return entity.ratings;
        }
    }

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException if the PlayerRating entry is missing.
    /// InitRatings creates it, but LoadGame keeps a non-null loaded dictionary as it is.
    /// </summary>
    public float playerRating
    {
        get
        {
            return entity.ratings[PlayerRating].rating;
        }
    }

    private void SetInitialBalance(float balance)
    {
        entity.playerBalance = balance;
    }

    public float playerBalance
    {
        get
        {
            return entity.playerBalance;
        }

        // In sandbox mode the stored balance never changes, yet observers are still sent the
        // unchanged stored balance. Purchases therefore succeed whenever the starting balance
        // covers them.
        private set
        {
            if (!m_sandbox)
            {
                entity.playerBalance = value;
            }

            ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.PlayerBalanceChanged(entity.playerBalance));
        }
    }

    public int workFlowCost
    {
        get
        {
            return entity.workFlowCost;
        }

        set
        {
            entity.workFlowCost = value;
            ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.WorkflowChanged(entity.workFlowCost, currentWorkFlow));
        }
    }

    public float freeWorkflow
    {
        get
        {
            // Capacity left after the current cost; it is negative when the cost exceeds capacity.
            return currentWorkFlow - entity.workFlowCost;
        }
    }

    public int currentWorkFlow { get; private set; }

    public interface IFinancesObserver
    {
        void PlayerBalanceChanged(float newBalance);
        void PlayerRatingChanged(float newRating);
        void WorkflowChanged(int workFlowCost, int currentWorkFlow);
        void NewPaymentOrIncome(float value, string category, bool silent);
    }

    public Dictionary<ExpenceCategory, float> dailyExpences { get { return entity.dailyExpences; } }
    public Dictionary<IncomeCategory, float> dailyIncomes { get { return entity.dailyIncome; } }

    public enum ExpenceCategory
    {
        Construction,
        Roads,
        TaxiWay,
        Vehicles,
        Staff,
        Buildings,
        TerminalObjects,
        Penalties,
        ResourceSupply,
        Boosts,
        Loans
    }

    public enum IncomeCategory
    {
        ContractSign,
        AirplanesHandling,
        Commercial,
        MissionReward,
        Loans
    }


    public const string PlayerRating = "PlayerRating";
    public const string PassengersRating = "PassengersRating";


    /// <summary>
    /// Providers are keyed by ProviderName, so a later provider with the same name replaces the
    /// earlier one.
    /// </summary>
    private Dictionary<string, IServiceProvider> m_registeredServices;

    /// <summary>
    /// Runtime wrappers built by RegisterProviders and cleared by PrepareToLoadGame.
    /// </summary>
    private List<PendingDailyPayment> m_pendingDailyPayments = new List<PendingDailyPayment>();

    private Settings.PricingSettings m_pricingInfo;

    private GlobalSettingsManager m_globalSettings;
    

    FinanceManager() { }

    public FinanceManager(GlobalSettingsManager globalSettings, Dictionary<string, FlightSettings> flightSettings)
    {
        m_registeredServices = new Dictionary<string, IServiceProvider>();
        m_pricingInfo = SettingsProvider.Get<PricingSettings>(SettingsProvider.PricingConfig);
        m_globalSettings = globalSettings;
        m_flightSettings = flightSettings;
    }

    /// <summary>
    /// PendingDailyPayment adds BillingPeriod and WithdrawalPeriod with AddSeconds, so they are
    /// seconds of game time. GetCostOfProvidedServices is asked for one billing period's cost in
    /// each listed expense category.
    /// </summary>
    public interface IServiceProvider
    {
        string ProviderName
        {
            get;
        }
        float BillingPeriod
        {
            get;
        }
        float WithdrawalPeriod
        {
            get;
        }
        IEnumerable<ExpenceCategory> expenceCategories
        {
            get;
        }
        IEnumerable<IncomeCategory> incomeCategories
        {
            get;
        }
        bool withdrawAtNightTime
        {
            get;
        }
        float GetCostOfProvidedServices(ExpenceCategory expenceCategory, float period);
    }

    public bool CanBuyItemWithCost(float itemCost)
    {
        // Uses the stored balance; a cost exactly equal to the balance is allowed.
        return (playerBalance >= itemCost);
    }

    public bool BuyItemWithCost(float itemCost, ExpenceCategory expenceCategory)
    {
        if (!CanBuyItemWithCost(itemCost))
        {
            return false;
        }
        WithdrawFunds(itemCost, expenceCategory);
        return true;
    }

    public void AddTotalRating(float rating, float rateWeight, bool silently = false)
    {
        AddRating(PlayerRating, rating, rateWeight, silently);
    }


    public void AddPassengerRating(float rating, float rateWeight, bool silently = false)
    {
        AddRating(PassengersRating, rating, rateWeight, silently);
    }


    public void AddContractRating(string contractId, float rating, float rateWeight, bool silently = false)
    {
        AddRating(contractId, rating, rateWeight, silently);

    }

    public float GetContractRating(string contractName)
    {
        FinanceManager.Rating contractRating;
        entity.ratings.TryGetValue(contractName, out contractRating);
        if (contractRating == null)
        {
            return 0;
        }
        else
        {
            return contractRating.rating;
        }
    }

    /// <summary>
    /// An id with no rating yet gets one built from the flight start value and count, whatever kind
    /// of id it is, and then takes the new assessment.
    /// </summary>
    void AddRating(string ratingId, float rating, float rateWeight, bool silently = false)
    {
        Rating playerRating;
        if (!entity.ratings.TryGetValue(ratingId, out playerRating))
        {
            playerRating = new Rating(m_globalSettings.startFlightRating, m_globalSettings.countFlightRating);
            entity.ratings.Add(ratingId, playerRating);
        }
        playerRating.AddRating(rating, rateWeight);

        if (!silently)
        {
            NotifyRatingChange();
        }
    }

    /// <summary>
    /// Unknown ids are only logged, not created; observers are still notified unless silent.
    /// </summary>
    void SetRatingDirectly(string ratingId, float ratingValue, bool silently = false)
    {
        Rating playerRating;
        if (entity.ratings.TryGetValue(ratingId, out playerRating))
        {
            playerRating.ResetTo(ratingValue);
        }
        else
        {
            Debug.LogWarning("can't find rating for id " + ratingId);
        }

        if (!silently)
        {
            NotifyRatingChange();
        }
    }

    public void AddServiceFunds(float moneyAmount, AirlineClass aClass, string description)
    {
        // The pricing coefficient depends on the airline class and the current player rating; the
        // scaled sum is booked as AirplanesHandling income.
        float coefficient = m_pricingInfo.GetCoefficient(aClass, playerRating);
        AddFunds(moneyAmount * coefficient, IncomeCategory.AirplanesHandling, description);
    }

    /// <summary>
    /// Observers receive NewPaymentOrIncome before the balance changes, then PlayerBalanceChanged
    /// from the setter. Negative amounts are accepted and lower both the daily total and the
    /// balance.
    /// </summary>
    public void AddFunds(float moneyAmount, IncomeCategory incomeCategory, string description = null, bool silent = false)
    {
        float moneyForThisEvent;
        entity.dailyIncome.TryGetValue(incomeCategory, out moneyForThisEvent);
        moneyForThisEvent += moneyAmount;
        entity.dailyIncome[incomeCategory] = moneyForThisEvent;

        ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.NewPaymentOrIncome(moneyAmount, description, silent));
        playerBalance += moneyAmount;
    }

    /// <summary>
    /// Works like AddFunds in reverse: the amount is added to the category's daily expense and sent
    /// to observers as a negative value with the localized category name. No balance check happens
    /// here, so the balance can drop below zero; BuyItemWithCost is the checked path.
    /// </summary>
    public void WithdrawFunds(float moneyAmount, ExpenceCategory expenseCategory, bool silent = false)
    {
        
        float moneyForThisEvent;
        entity.dailyExpences.TryGetValue(expenseCategory, out moneyForThisEvent);
        moneyForThisEvent += moneyAmount;
        entity.dailyExpences[expenseCategory] = moneyForThisEvent;

        ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.NewPaymentOrIncome(-moneyAmount, expenseCategory.GetUIString(), silent));
        playerBalance -= moneyAmount;
    }

    private void UpdateCurrentWorkflow(bool silent = false)
    {
        // Example: baseWorkFlow 100 with flat bonuses 20 and 30 gives 150. Percentage bonuses 10
        // and -5 give 105, and integer math gives 150 * 105 / 100 = 157, dropping the .5.
        int result = entity.bonuses.Aggregate(entity.baseWorkFlow, (a, x) => a + x);
        int perCent = 100 + entity.bonusesMult.Aggregate(0, (a, x) => a + x);
        currentWorkFlow = result * perCent / 100;

        if (!silent)
        {
            ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.WorkflowChanged(entity.workFlowCost, currentWorkFlow));
        }
    }

    public void IncreaseWorkFlow(int amount)
    {
        entity.AddBonus(amount);
        UpdateCurrentWorkflow();
    }

    public void IncreaseWorkFlowMult(int amount)
    {
        entity.AddBonusMult(amount);
        UpdateCurrentWorkflow();
    }

    /// <summary>
    /// Регистрирует поставщика услуг под его именем.
    /// </summary>
    /// <param name="newServiceProvider">Service provider.</param>
    public void RegisterServiceProvider(IServiceProvider newServiceProvider)
    {
        if (newServiceProvider == null)
        {
            return;
        }
        // Registration alone starts no billing. A provider is only tracked once RegisterProviders
        // runs in NewGame or LoadGame, so it must be registered before those calls.
        string serviceName = newServiceProvider.ProviderName;
        m_registeredServices[serviceName] = newServiceProvider;
    }

    public bool PurchaseObject(float cost, float ratingBoost, ExpenceCategory expenceCategory)
    {
        if (!BuyItemWithCost(cost, expenceCategory))
        {
            return false;
        }

        return true;
    }


    /// <summary>
    /// Builds one PendingDailyPayment per registered provider, reusing the saved state under the
    /// provider's name or creating a new one. It appends without clearing, so PrepareToLoadGame has
    /// to empty the list before a load or each provider would be billed twice. Saved state for
    /// names no longer registered stays in the dictionary unused.
    /// </summary>
    private void RegisterProviders()
    {
        foreach (var kp in m_registeredServices)
        {
            string name = kp.Key;
            if (!entity.pendingDailyPayments.ContainsKey(name))
            {
                entity.pendingDailyPayments[name] = new PendingDailyPayment.PendingDailyPaymentEntity();
            }
            m_pendingDailyPayments.Add(new PendingDailyPayment(kp.Value, entity.pendingDailyPayments[name], kp.Value.withdrawAtNightTime));
        }
    }

    /// <summary>
    /// Takes the saved entity itself and fills in any null collections. Ratings are rebuilt from
    /// settings only when the whole dictionary is missing. Workflow is recomputed silently;
    /// observers hear about it in Loaded.
    /// </summary>
    public void LoadGame(SaveData saveData)
    {
        entity = saveData.playerFinances;

        if (entity.ratings == null)
        {
            InitRatings();
        }
        if (entity.dailyExpences == null)
        {
            entity.dailyExpences = new Dictionary<ExpenceCategory, float>();
        }
        if (entity.dailyIncome == null)
        {
            entity.dailyIncome = new Dictionary<IncomeCategory, float>();
        }
        entity.bonusesMult = entity.bonusesMult ?? new List<int>();
        UpdateCurrentWorkflow(true);
        RegisterProviders();
    }

    private bool m_sandbox;

    public bool isSandbox { get { return m_sandbox; } }

    public void NewGame(GameSetup gameSetup)
    {
        m_sandbox = (gameSetup.mode == "Sandbox");
        
        entity = new FinanceManagerEntity();
        
        // SetInitialBalance writes the entity directly and skips the sandbox guard in the setter,
        // so sandbox games still start with startMoney.
        SetInitialBalance(gameSetup.startMoney);
        entity.baseWorkFlow = gameSetup.startWorkflow;
        UpdateCurrentWorkflow(true);
        
        InitRatings();

        // Records the current day number so that GameUpdate does not treat the first frame as a
        // day change.
        entity.today = Time.TimeManager.DaysSinceBeginning();
        RegisterProviders();
        NotifyRatingChange();
    }

    readonly Dictionary<string, FlightSettings> m_flightSettings;

    public void PrepareToLoadGame()
    {
        m_pendingDailyPayments.Clear();
    }

    public void SaveGame(SaveData saveData)
    {
        saveData.playerFinances = entity;
    }

    public void Loaded(SaveData saveData)
    {
        // Sandbox mode is read again from the save; observers then receive balance, rating and
        // workflow, in that order.
        m_sandbox = saveData.gameMode == "Sandbox";
        entity.bonusesMult = entity.bonusesMult ?? new List<int>();
        UpdateCurrentWorkflow();
        ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.PlayerBalanceChanged(entity.playerBalance));
        ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.PlayerRatingChanged(playerRating));
        ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.WorkflowChanged(entity.workFlowCost, currentWorkFlow));
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
        UpdateCurrentWorkflow();
        ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.WorkflowChanged(entity.workFlowCost, currentWorkFlow));
    }

    /// <summary>
    /// Payments tick before the day check, so a charge made on the same frame as a day change still
    /// goes into the report for the old day before the totals are cleared.
    /// </summary>
    public void GameUpdate()
    {
        for (int i = 0; i < m_pendingDailyPayments.Count; i++)
        {
            m_pendingDailyPayments[i].Update(this, Time.TimeManager.deltaTime);
        }
        var days = Time.TimeManager.DaysSinceBeginning();
        // Only a step of exactly one day runs DayChanged. A jump of two or more days, or
        // backwards, just resets today without closing rating periods or clearing daily totals.
        if(entity != null &&  entity.today != days)
        {
            if(days == entity.today + 1)
            {
                DayChanged();
            }
            entity.today = Time.TimeManager.DaysSinceBeginning();
        }
    }

    public void ResetDailyPendings()
    {
        m_pendingDailyPayments.ForEach(x => x.ResetTimer());
    }

    /// <summary>
    /// Ratings close their period first, the daily report is opened and refreshed while the old
    /// totals still exist, and only then are the totals cleared.
    /// </summary>
    private void DayChanged()
    {
        foreach(var rating in entity.ratings.Values)
        {
            rating.AssessmentPeriodChanged();
        }
        DependencyResolver.Get<UIController>().OpenDailyReport().DataUpdated();
        resetDailyStats();
    }

    private void resetDailyStats()
    {
        entity.dailyExpences.Clear();
        entity.dailyIncome.Clear();
    }


    #region commands
    /// <summary>
    /// Console cheat for money or workflow, in either add or set mode, run through the command
    /// manager.
    /// </summary>
    [Serializable]
    public class FinanceCheatCommand : ICommand
    {
        public enum Type
        {
            Money,
            Workflow,
            Rating,
        }

        Type m_type;
        float m_amountToAdd;
        bool m_shouldSet;
        public FinanceCheatCommand(Type type, float amount, bool set = false)
        {
            m_type = type;
            m_amountToAdd = amount;
            m_shouldSet = set;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        /// <summary>
        /// In set mode the requested value becomes a difference from the current one: with a
        /// balance of 1000, set_money 300 adds -700. Money goes through AddFunds as Commercial
        /// income, so it appears in daily income and respects sandbox. Workflow changes
        /// baseWorkFlow, rounded down with FloorToInt, then recomputes.
        /// </summary>
        public void Execute(IBlackBoard commandBoard)
        {
            var fm = DependencyResolver.Get<FinanceManager>();
            if(m_amountToAdd == 123789)
            {
                throw new Exception("Dummy Exception");
            }
            float firstVal = 0;
            float secondVal = 0;
            switch (m_type)
            {
                case Type.Money:
                    firstVal = fm.playerBalance;
                    break;
                case Type.Workflow:
                    firstVal = fm.entity.baseWorkFlow;

                    break;
                case Type.Rating:
                    break;
                default:
                    break;
            }
            secondVal = 0;
            if (m_shouldSet)
            {
                secondVal = m_amountToAdd  - firstVal;
            }
            else
            {
                secondVal = m_amountToAdd;
            }
            switch (m_type)
            {
                case Type.Money:
                    fm.AddFunds(secondVal, IncomeCategory.Commercial, LocalizationManager.GetLocalized("MONEY_CHEATING_INCOME_STRING"));
                    break;
                case Type.Workflow:
                    fm.entity.baseWorkFlow += Mathf.FloorToInt(secondVal);
                    fm.UpdateCurrentWorkflow();
                    break;
            }
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
            //no action needed
        }
    }

    /// <summary>
    /// Sets a rating by id through SetRatingDirectly, which also resets that rating's current
    /// assessment count.
    /// </summary>
    [Serializable]
    public class RatingCheatCommand : ICommand
    {


        string m_ratingId;
        float m_rating;
        public RatingCheatCommand(string ratingId, float rating)
        {
            m_ratingId = ratingId;
            m_rating = rating;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            var fm = DependencyResolver.Get<FinanceManager>();
            fm.SetRatingDirectly(m_ratingId, m_rating);
            
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
            //no action needed
        }
    }
    #endregion

    public void NotifyRatingChange()
    {
        ObserversManager<IFinancesObserver>.ForEach(notifier => notifier.PlayerRatingChanged(playerRating));
    }

    /// <summary>
    /// Creates the player and passenger ratings plus one rating per flight settings key, each with
    /// the start value and count from global settings. Flight keys go in with Add, so a flight key
    /// equal to PlayerRating or PassengersRating would throw.
    /// </summary>
    private void InitRatings()
    {
        entity.ratings = new Dictionary<string, FinanceManager.Rating>();
        entity.ratings[PlayerRating] = new FinanceManager.Rating(m_globalSettings.startTotalRating, m_globalSettings.countTotalRating);
        entity.ratings[PassengersRating] = new FinanceManager.Rating(m_globalSettings.startPaxRating, m_globalSettings.countPaxRating);

        //Добавляем рейтинги для каждого полета
        foreach (string flightIataCode in m_flightSettings.Keys)
        {
            entity.ratings.Add(flightIataCode, new FinanceManager.Rating(m_globalSettings.startFlightRating, m_globalSettings.countFlightRating));
        }
    }

    /// <summary>
    /// show_rating prints only an exact key match and prints nothing for an unknown id;
    /// list_ratings prints every stored rating.
    /// </summary>
    public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
    {
        //command isnot much without notifying the ui, but well
        interpreter.AddGroup("Money");
        interpreter.AddCommand<float>("set_workflow", amount => commandManager.ExecuteCommand(new FinanceCheatCommand(FinanceCheatCommand.Type.Workflow, amount, true)), "set_workflow <amount> set workflow");
        interpreter.AddCommand<float>("add_workflow", amount => commandManager.ExecuteCommand(new FinanceCheatCommand(FinanceCheatCommand.Type.Workflow, amount, false)), "add_workflow <amount> add workflow");
        interpreter.AddCommand<float>("set_money", amount => commandManager.ExecuteCommand(new FinanceCheatCommand(FinanceCheatCommand.Type.Money, amount, true)), "set_money <amount> set some money");
        interpreter.AddCommand<float>("add_money", amount => commandManager.ExecuteCommand(new FinanceCheatCommand(FinanceCheatCommand.Type.Money, amount, false)), "add_money <amount> cheat some money");

        interpreter.AddCommand<string, float>("set_rating", (id, amount) => commandManager.ExecuteCommand(new RatingCheatCommand(id, amount)), "set some rating set_rating <ratingId> <newRating>");
        interpreter.AddCommand<string>("show_rating", id => ratings.Where(rkp => rkp.Key == id).ToList().ForEach(ratingKeyPair => Debug.LogFormat("{0} : {1}", ratingKeyPair.Key, ratingKeyPair.Value.rating)), "show_rating <rating id>");
        interpreter.AddCommand("list_ratings", () => ratings.ToList().ForEach(ratingKeyPair => Debug.LogFormat("{0} : {1}", ratingKeyPair.Key, ratingKeyPair.Value.rating)), "list all ratings ");

    }


}
