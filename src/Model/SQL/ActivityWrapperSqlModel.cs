using CommunityToolkit.Mvvm.ComponentModel;
using SQLite;
using Selvaro.Model.API;
using FetchActivitySummaries = Selvaro.Model.API.FetchActivitySummaries;
using Selvaro.Utilities;

namespace Selvaro.Model.SQL
{
    [Table("ActivityWrapper")]
    public partial class ActivityWrapperSqlModel : ObservableObject
    {
        [PrimaryKey, AutoIncrement, Column("Id")]
        public int? Id { get; set; }
        /// <summary>
        /// This a guid field. 
        /// </summary>
        [Unique]
        public string Guid { get; set; } = string.Empty;

        /// <summary>
        /// Most recent known UTC modified timestamp on the server for this activity.
        /// </summary>
        public DateTime LastModifiedDate { get; set; } = DateTime.MinValue;

        /// <summary>
        /// This is a guid from the server that in SELVARO (Treatment Rating Evaluation System) 
        /// which is used to keep track of the activites that are related to each other. For example,
        /// A therapist may begin an intervention activity, then save the activity as a draft, then evaluations
        /// from two different evaluators are submitted against that activity.
        /// </summary>
        public string ActivityContentId { get; set; } = string.Empty;

        [ObservableProperty]
        private bool _locallyModified = false;

        [ObservableProperty]
        private DateTime _activityDate = DateTime.MinValue;
        public string FormId { get; set; } = string.Empty;
        public string FormName { get; set; } = string.Empty;
        public string AssociatedGuid { get; set; } = string.Empty;
        public string LastRemoteVersionToken { get; set; } = string.Empty;

        /// <summary>
        /// Used for activities created by someone else where it is being evaluated by the current user.
        /// </summary>
        public bool OwnedByEvaluator { get; set; } = false;

        [ObservableProperty]
        string evaluationStatus = string.Empty;

        [ObservableProperty]
        public bool isDraft = false;

        public string EvalRole { get; set; } = string.Empty;

        [ObservableProperty]
        string summary = string.Empty;
        
        [ObservableProperty]
        string summaryHeader = string.Empty;

        [ObservableProperty]
        string summarySubName = string.Empty;

        [ObservableProperty]
        string summaryName = string.Empty;

        [Indexed]
        public string SearchText { get; set; } = string.Empty;

        public ActivityWrapperSqlModel()
        {
        }

        public ActivityWrapperSqlModel(FetchActivitySummaries.ActivitySummary activitySummary)
        {
            ActivityDate = activitySummary.date;
            ActivityContentId = "";
            EvalRole = activitySummary.evalRole.ToString();

            EvaluationStatus = activitySummary.evaluationStatus.ToString();

            FormId = activitySummary.form?.Id ?? string.Empty;
            LastRemoteVersionToken = activitySummary.versionToken ?? string.Empty;

            FormName = activitySummary.form?.Name ?? string.Empty;
            LastModifiedDate = activitySummary.modifyTimestamp;

            Summary = activitySummary.summary ?? string.Empty;
        }

        partial void OnEvaluationStatusChanged(string value)
        {
            OnPropertyChanged(nameof(IsEvaluated));
            OnPropertyChanged(nameof(EvaluationStatusIcon));
            OnPropertyChanged(nameof(EvaluationStatusLower));
            OnPropertyChanged(nameof(EvaluationStatusDisplay));
        }

        [Ignore]
        public bool IsEvaluated => EvaluationStatusLower != "notevaluated";

        [Ignore]
        public string EvaluationStatusLower => EvaluationStatus.ToLower();

        [Ignore]
        public string? EvaluationStatusIcon => EvaluationStatusLower == "notevaluated" ? null : $"evalstatus_{EvaluationStatusLower}";
        
        [Ignore]
        public string EvaluationStatusDisplay => TranslationHelper.EvaluationStatusDisplay(EvaluationStatusLower);

        public override string ToString()
        {
            return string.Format("[ActivityWrapperSqlModel: Id={0}, Guid={1}, ActivityContentId={2}, LastModifiedDate={3}, ActivityDate={4}, FormId={5}, FormName={6}, AssociatedGuid={7}, EvaluationStatus={8}, EvalRole={9}, LastRemoteVersionToken={10}, LocallyModified={11}, SearchText={12}, OwnedByEvaluator={13}, Summary={14}, SummaryHeader={15}, SummaryName={16}, SummarySubName={17}, EvaluationStatusDisplay={18}]",
                Id, Guid, ActivityContentId, LastModifiedDate, ActivityDate, FormId, FormName, AssociatedGuid, EvaluationStatus, EvalRole, LastRemoteVersionToken, LocallyModified, SearchText, OwnedByEvaluator, Summary, SummaryHeader, SummaryName, SummarySubName, EvaluationStatusDisplay
            );
        }
    }
}
