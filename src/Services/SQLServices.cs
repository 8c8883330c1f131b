/*
 * Keeps one sqlite-net async connection to a per-user SQLite file opened with the user's
 * SqlCipherKey, and stores activities, forms, form sections, list wrappers, list items, activity
 * contents, tombstones and dictations in it. StartDatabaseEngine must run first, replacing the
 * in-memory placeholder connection with the user's file. SetupDatabase then reads the version row
 * in DatabaseMetadata and either rebuilds every table or migrates the schema in place. The
 * remaining methods are thin reads and writes over the shared Database field. Most of them catch
 * their own exceptions, log through App.Log and return an empty list, null, zero or a default
 * model. CloseConnection and RemoveDatabase end the cycle by reverting to an in-memory connection
 * and deleting the file.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Storage;
using Plugin.Firebase.Crashlytics;
using SQLite;
using Selvaro.Constant;
using Selvaro.Model.API;
using Selvaro.Model.SQL;
using Selvaro.Model.SQL.NLP;
using static Selvaro.Utilities.HelperSearchSummaryText;
using static SQLite.SQLiteConnection;

namespace Selvaro.Services
{
    public class SQLServices
    {
        /// <summary>
        /// Starts as an in-memory connection, with DateTime stored as ticks, so that calls made
        /// before StartDatabaseEngine have a connection to use. StartDatabaseEngine replaces it
        /// with the user's file, and CloseConnection swaps the placeholder back in. Every method in
        /// the class reads this field at call time, so whichever connection was assigned last is
        /// the one used.
        /// </summary>
        private SQLiteAsyncConnection Database = new(":memory:", true);
        /// <summary>
        /// A single-slot gate taken only around the bulk InsertAllAsync and UpdateAllAsync
        /// transactions (activity wrappers, form sections, list items), so two of those batches
        /// never run at once. Single-row writes, deletes and reads do not take it.
        /// </summary>
        private readonly SemaphoreSlim processAllAsyncSemaphore = new(1, 1);
        /// <summary>
        /// The field is only ever assigned new connections within this class, so this also reports
        /// true while the in-memory placeholder is active.
        /// </summary>
        public bool IsDatabaseAvailable => Database is not null;
        /// <summary>
        /// Points Database at the current user's encrypted file, creating an empty file or moving
        /// an older iOS copy into place when none exists yet. Call it before SetupDatabase. Any
        /// exception is only logged, which leaves the previous connection, often the in-memory
        /// placeholder, in use.
        /// </summary>
        public void StartDatabaseEngine()
        {
            try
            {
                // The file name comes from the current user. With no current user, the
                // null-conditional yields nothing before the extension.
                string databaseName = $"{App.UserManager.GetCurrentUser()?.SqlLiteDatabaseName}.sqlite";
                var databasePath = Path.Combine(FileSystem.AppDataDirectory, databaseName);

                // The missing-file handling runs only the first time for a user. Once the file
                // exists, opening goes straight to the connection string below.
                if (!File.Exists(databasePath))
                {
                    if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        // On iOS a database may still sit in the user's documents folder. It is
                        // moved into AppDataDirectory under the same name so its existing data is
                        // kept instead of starting empty.
                        string deprecatedDatabasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), databaseName);
                        if (File.Exists(deprecatedDatabasePath))
                        {
                            File.Move(deprecatedDatabasePath, destFileName: databasePath, overwrite: true); // Move and rename
                        }
                        else
                        {
                            App.Log($" -> SQL: Create New Database @ Path: {databasePath}");
                            // The handle returned by File.Create is disposed at once, so the file
                            // is not held open when SQLite opens the same path.
                            File.Create(databasePath).Dispose();
                        }
                    }
                    else
                    {
                        App.Log($" -> SQL: Create New Database @ Path: {databasePath}");
                        File.Create(databasePath).Dispose();
                    }
                }
                // The second argument stores DateTime values as ticks, matching the placeholder
                // connection. The third argument is the key SQLCipher uses to open the encrypted
                // file.
                var dbSqLiteConnectionString = new SQLiteConnectionString(databasePath, true, App.UserManager.GetCurrentUser()?.SqlCipherKey);
                _ = new SQLiteAsyncConnection(dbSqLiteConnectionString);
                Database = new SQLiteAsyncConnection(dbSqLiteConnectionString);
                App.Log(" -> SQL: Mode=Release - Encrypted Database");
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: StartDatabaseEngine: Error: {ex}");
            }
        }
        /// <summary>
        /// Returns true only when the tables were dropped and recreated, that is, when the version
        /// row was missing or unreadable. It returns false both when the version already matched
        /// and after an in-place migration, so a caller can use true as the signal that local data
        /// was wiped. Call it after StartDatabaseEngine.
        /// </summary>
        public async Task<bool> SetupDatabase()
        {
            bool? isDbVersionCurrent = await CheckDatabaseVersion();

            // @Logic: Due to the nullable bool, we need to check IsDatabaseVersionCurrent for null
            // Case 1: IsDatabaseVersionCurrent is null
            if (!isDbVersionCurrent.HasValue)
            {
                // A fresh empty file has no DatabaseMetadata table, so CheckDatabaseVersion throws
                // internally and returns null. That case lands here and builds the whole schema.
                App.Log(" -> SQL: Database version missing. Dropping all tables and recreating them.");

                // Drop all tables
                await DropTables();
                // CreateTables also writes the current version row, so the next launch takes the
                // version-matches path.
                await CreateTables();

                return true;
            }

            // Case 2: IsDatabaseVersionCurrent is false
            if (isDbVersionCurrent == false)
            {
                try
                {
                    string mismatchLog = " -> SQL: Database version mismatch. Updating database.";
                    App.Log(mismatchLog);
                    CrossFirebaseCrashlytics.Current.Log(mismatchLog);

                    // @NOTE Check all database changes and alter the table accordingly
                    // Do NOT update the version here. Update the version once at the end of all the code below.

                    var columns = await Database.GetTableInfoAsync("ListWrapper");
                    // A missing table comes back as an empty column list. Each step first checks
                    // that what it adds is absent, so a migration interrupted by an exception can
                    // safely run again on the next launch.
                    if (columns is null or { Count: 0 })
                    {
                        await Database.CreateTableAsync<ListWrapperSqlModel>();
                    }

                    columns = await Database.GetTableInfoAsync("ActivityWrapper");
                    // The IsDraft column is added only when ActivityWrapper already exists. A
                    // missing ActivityWrapper table is left untouched by this branch.
                    if (columns is { Count: > 0 })
                    {
                        // Check for the IsDraft column
                        if (!columns.Select(x => x.Name).Contains(nameof(ActivityWrapperSqlModel.IsDraft)))
                        {
                            // The column is declared integer, the SQLite storage used for the
                            // model's bool IsDraft property.
                            await Database.ExecuteAsync($"ALTER TABLE ActivityWrapper ADD COLUMN {nameof(ActivityWrapperSqlModel.IsDraft)} integer");
                        }
                    }

                    // check if there is a table named FormSection created in the database
                    columns = await Database.GetTableInfoAsync("FormSection");
                    if (columns is null or { Count: 0 })
                    {
                        await Database.CreateTableAsync<FormSectionSqlModel>();
                    }

                    //@NOTE DO NOT REMOVE. This is the *only* place the version should be updated.
                    await Database.InsertOrReplaceAsync(new DatabaseMetadata(DatabaseMetadata.DatabaseVersionKey, DatabaseMetadata.DatabaseVersionCurrentValue));
                }
                catch (Exception ex)
                {
                    // If a step fails, control skips the version write below. The stored version
                    // therefore stays old and the whole migration is retried next time.
                    string log = $" -> SQL: SetupDatabase: Error: {ex.Message}";
                    CrossFirebaseCrashlytics.Current.Log(log);
                    App.Log(log);
                }
            }

            // Case 3: IsDatabaseVersionCurrent is true
            return false;
        }
        /// <summary>
        /// Drops every model table, including the version table. If any drop fails, it falls back
        /// to deleting the current user's database file and reopening a fresh one, so the caller
        /// always ends with either empty tables or an empty file.
        /// </summary>
        public async Task DropTables()
        {
            try
            {
                // @WARNING: Do not change the order of the drop tables. This is the order of structured data
                await Database.DropTableAsync<ActivityContentsSqlModel>();
                await Database.DropTableAsync<ActivityWrapperSqlModel>();

                await Database.DropTableAsync<FormWrapperSqlModel>();
                await Database.DropTableAsync<FormSectionSqlModel>();
                await Database.DropTableAsync<ListWrapperSqlModel>();
                await Database.DropTableAsync<ListItemSqlModel>();

                await Database.DropTableAsync<ActivityTombstone>();
                await Database.DropTableAsync<DatabaseMetadata>();
                await Database.DropTableAsync<NoteDictationSqlModel>();
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: DropTables: Error: {ex}");

                // Unable to drop tables
                // Delete the whole database and all cache files
                await RemoveDatabase(databaseName: App.UserManager.GetCurrentUser()?.SqlLiteDatabaseName ?? string.Empty, isRemovingCurrentUser: true);
                StartDatabaseEngine();
            }
        }
        /// <summary>
        /// Creates every model table. sqlite-net's CreateTableAsync also adds columns the model has
        /// but an existing table lacks. The version row is written last, so the version is recorded
        /// only after every table was created without an exception.
        /// </summary>
        public async Task CreateTables()
        {
            try
            {
                await Database.CreateTableAsync<DatabaseMetadata>();

                await Database.CreateTableAsync<ActivityContentsSqlModel>();
                await Database.CreateTableAsync<ActivityWrapperSqlModel>();

                await Database.CreateTableAsync<FormWrapperSqlModel>();
                await Database.CreateTableAsync<FormSectionSqlModel>();
                await Database.CreateTableAsync<ListWrapperSqlModel>();
                await Database.CreateTableAsync<ListItemSqlModel>();

                await Database.CreateTableAsync<ActivityTombstone>();
                await Database.CreateTableAsync<NoteDictationSqlModel>();

                await Database.InsertOrReplaceAsync(new DatabaseMetadata(DatabaseMetadata.DatabaseVersionKey, DatabaseMetadata.DatabaseVersionCurrentValue));
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: CreateTables: Error: {ex}");
            }
        }
        /// <summary>
        /// Returns true when the stored version equals DatabaseVersionCurrentValue and false when
        /// it differs. It returns null when the lookup throws, for example because the table is
        /// missing or, since FirstAsync requires a row, because the version row is absent.
        /// </summary>
        private async Task<bool?> CheckDatabaseVersion()
        {
            try
            {
                var currentVersion = await Database.Table<DatabaseMetadata>().FirstAsync(x => x.Key == DatabaseMetadata.DatabaseVersionKey);
                return currentVersion.Value == DatabaseMetadata.DatabaseVersionCurrentValue;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: CheckDatabaseVersion: Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Fills in each model's summary text first, then inserts the whole batch in one
        /// transaction under the semaphore. If any row fails, such as a duplicate primary key, the
        /// batch is rolled back and the error is only logged. Null or empty input does nothing.
        /// </summary>
        public async Task BulkInsertActivityWrappers(List<ActivityWrapperSqlModel> activityWrappers)
        {
            try
            {
                if (activityWrappers is null or { Count: 0 })
                {
                    return;
                }
                // This mutates the passed models before they are written, so the stored rows carry
                // the prepared text used by SearchActivities.
                HelperSummaryText.PrepareSummaryTextForActivities(activityWrappers);
                await processAllAsyncSemaphore.WaitAsync();
                try
                {
                    // InsertAllAsync inserts rather than replaces. Rows that may already exist go
                    // through UpdateActivityWrappers instead.
                    await Database.InsertAllAsync(activityWrappers, runInTransaction: true);
                }
                finally
                {
                    processAllAsyncSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: BulkInsertActivityWrappers: Error: {ex}");
            }
        }

        /// <summary>
        /// Upserts each wrapper one row at a time, without a transaction or the semaphore. If the
        /// third of five items throws, the first two stay written and the rest are skipped.
        /// </summary>
        public async Task UpdateActivityWrappers(List<ActivityWrapperSqlModel> activityWrappers)
        {
            try
            {
                if (activityWrappers is null or { Count: 0 })
                {
                    return;
                }
                HelperSummaryText.PrepareSummaryTextForActivities(activityWrappers);
                foreach (var item in activityWrappers)
                {
                    await Database.InsertOrReplaceAsync(item);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: UpdateActivityWrappers: Error: {ex}");
            }
        }

        /// <summary>
        /// Returns every activity row regardless of role, draft state or owner. Only this method
        /// and GetActivityWrapperSqlbyGUID skip the role filters.
        /// </summary>
        public async Task<List<ActivityWrapperSqlModel>> ReadAllActivityWrapper()
        {
            try
            {
                var activities = await Database.Table<ActivityWrapperSqlModel>().ToListAsync();
                return activities;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: ReadAllActivityWrapper: Error: {ex}");
                return [];
            }
        }
        public async Task<List<ActivityWrapperSqlModel>> RecentActivities()
        {
            try
            {
                // The full filtered and sorted list is loaded first, and the Take is applied in
                // memory. With RecentActivitiesCount of 5 and 40 matching rows, all 40 are read
                // and the 5 newest kept.
                var activities = (await GetActivitiesList()).Take(Constants.RecentActivitiesCount).ToList();
                return activities;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: RecentActivities: Error: {ex}");
                return [];
            }
        }
        /// <summary>
        /// Returns the activities tab list sorted newest first by ActivityDate, with ties broken by
        /// LastModifiedDate. The rows chosen depend on the current user type, and SearchActivities
        /// repeats the same rules when it is not searching evaluations.
        /// </summary>
        public async Task<List<ActivityWrapperSqlModel>> GetActivitiesList()
        {
            try
            {
                if (App.UserManager.GetCurrentUser()?.UserType == CommonClass.UserType.Teacher)
                {
                    // The enum is turned into a string outside the lambda because EvalRole is
                    // compared as text, and the query compares against this plain string value.
                    string nonEvaluation = formEvalRole.noEvalRole.ToString();
                    // Teachers see only rows marked noEvalRole. Their evaluation rows appear
                    // through GetEvaluationList instead.
                    var activities = await Database.Table<ActivityWrapperSqlModel>()
                                                    .Where(x => x.EvalRole == nonEvaluation)
                                                    .OrderByDescending(x => x.ActivityDate)
                                                    .ThenByDescending(x => x.LastModifiedDate)
                                                    .ToListAsync();
                    return activities;
                }
                else
                {
                    string evaluation = formEvalRole.evaluation.ToString();
                    // Every other user type, including no current user, gets all rows except
                    // evaluation-role rows and rows owned by an evaluator.
                    var activities = await Database.Table<ActivityWrapperSqlModel>()
                                                    .Where(x => x.EvalRole != evaluation)
                                                    .Where(x => x.OwnedByEvaluator == false)
                                                    .OrderByDescending(x => x.ActivityDate)
                                                    .ThenByDescending(x => x.LastModifiedDate)
                                                    .ToListAsync();
                    return activities;
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetActivitiesList: Error: {ex}");
                return [];
            }
        }

        /// <summary>
        /// Mirrors RecentActivities over the evaluation list, capped by the same
        /// RecentActivitiesCount.
        /// </summary>
        public async Task<List<ActivityWrapperSqlModel>> RecentEvaluations()
        {
            try
            {
                var evaluations = (await GetEvaluationList()).Take(Constants.RecentActivitiesCount).ToList();
                return evaluations;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: RecentEvaluations: Error: {ex}");
                return [];
            }
        }
        /// <summary>
        /// Returns every row whose role is anything other than noEvalRole, newest first. Unlike
        /// GetActivitiesList, it does not depend on the user type or OwnedByEvaluator.
        /// </summary>
        public async Task<List<ActivityWrapperSqlModel>> GetEvaluationList()
        {
            try
            {
                string nonEvaluation = formEvalRole.noEvalRole.ToString();
                var evaluations = await Database.Table<ActivityWrapperSqlModel>()
                                                .Where(x => x.EvalRole != nonEvaluation)
                                                .OrderByDescending(x => x.ActivityDate)
                                                .ThenByDescending(x => x.LastModifiedDate)
                                                .ToListAsync();
                return evaluations;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetEvaluationList: Error: {ex}");
                return [];
            }
        }

        /// <summary>
        /// Builds one query whose filters are all joined with AND, and adds each filter only when
        /// its argument is set. A null showDrafts, dates or searchText, or a blank
        /// evaluationStatus, leaves that condition out. Results are sorted by ActivityDate
        /// descending only, without the LastModifiedDate tie-break the tab lists use.
        /// </summary>
        public async Task<List<ActivityWrapperSqlModel>> SearchActivities(string? searchText, DateTime? startDate, DateTime? endDate,
                                                                            bool searchEvaluations, string evaluationStatus, bool? showDrafts)
        {
            try
            {
                string evaluation = formEvalRole.evaluation.ToString();
                var query = Database.Table<ActivityWrapperSqlModel>();

                // A null showDrafts returns drafts and non-drafts together. True or false keeps
                // only that state.
                if (showDrafts != null)
                {
                    query = query.Where(x => x.IsDraft == showDrafts);
                }

                if (startDate != null)
                {
                    // Both date bounds are inclusive. A startDate with no endDate keeps everything
                    // from that moment on.
                    query = query.Where(x => x.ActivityDate >= startDate);
                }
                if (endDate != null)
                {
                    query = query.Where(x => x.ActivityDate <= endDate);
                }
                // The same activities as the tab searched lists (GetEvaluationList, GetActivitiesList).
                string noEvalRole = formEvalRole.noEvalRole.ToString();
                if (searchEvaluations)
                {
                    // searchEvaluations takes precedence over the user type and applies the same
                    // role rule as GetEvaluationList.
                    query = query.Where(x => x.EvalRole != noEvalRole);
                }
                else if (App.UserManager.GetCurrentUser()?.UserType == CommonClass.UserType.Teacher)
                {
                    query = query.Where(x => x.EvalRole == noEvalRole);
                }
                else
                {
                    query = query.Where(x => x.EvalRole != evaluation && x.OwnedByEvaluator == false);
                }
                if (!string.IsNullOrWhiteSpace(evaluationStatus))
                {
                    // The stored status is lowercased before comparing, while evaluationStatus is
                    // used as given. A match therefore needs a lowercase argument: "completed" can
                    // match a stored "Completed", but "Completed" cannot match anything.
                    query = query.Where(x => x.EvaluationStatus.ToLower() == evaluationStatus);
                }

                if (!string.IsNullOrWhiteSpace(searchText))
                {
                    // The search text is lowercased and trimmed once here, so the query receives a
                    // single value. For example, "  Math " becomes "math".
                    string lowerSearchText = searchText.ToLower().Trim();
                    // sqlite-net turns Contains into a substring LIKE match on the SearchText
                    // column, which holds the text prepared when activities are written.
                    query = query.Where(x => x.SearchText.Contains(lowerSearchText));
                }
                var activities = await query.OrderByDescending(x => x.ActivityDate).ToListAsync();
                return activities;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: SearchActivities: Error: {ex}");
                return [];
            }
        }

        /// <summary>
        /// Fills an ActivityCountModel for the current user and returns it even on failure. If the
        /// second count throws, the first count is kept and the other field keeps its default.
        /// </summary>
        public async Task<ActivityCountModel> GetActivityCount()
        {
            var activityCountModel = new ActivityCountModel();
            try
            {
                var currentUser = App.UserManager.GetCurrentUser();
                // A missing user is only logged. Execution continues and falls into the
                // non-teacher branch below.
                if (currentUser is null)
                {
                    App.Log(" -> SQL: GetActivityCount: CurrentUser is null");
                }

                // @Logic: The activity count is displayed in two places. The activity tab and activity list.
                //          Activity tab: Shows the total number of all activities. This includes offline(locally) modified activities.
                //          Activity List (Teacher): Shows the total number of non-Evaluaion activities and Evaluation activities separately.
                //          Activity List (Student): Shows the total number of activities. This includes offline(locally) modified activities.

                // @Logic: Don't include the activity that belongs to the Evaluator.
                if (currentUser is not null and { UserType: CommonClass.UserType.Teacher })
                {
                    string noEvalRole = formEvalRole.noEvalRole.ToString();
                    // The two teacher counts split rows on noEvalRole, so together they cover
                    // every row once. For example, 12 plain rows and 3 evaluation rows log a total
                    // of 15.
                    activityCountModel.ActivityCount = await Database.Table<ActivityWrapperSqlModel>()
                                                                   .Where(x => x.EvalRole == noEvalRole)
                                                                   .CountAsync();

                    activityCountModel.EvaluationCount = await Database.Table<ActivityWrapperSqlModel>()
                                                                   .Where(x => x.EvalRole != noEvalRole)
                                                                   .CountAsync();

                    App.Log($" -> SQL: ActivityCount: {activityCountModel.ActivityCount} EvaluationCount: {activityCountModel.EvaluationCount} TotalCount: {activityCountModel.ActivityCount + activityCountModel.EvaluationCount}");
                }
                else
                {
                    // For non-teachers, including no current user, only ActivityCount is set:
                    // every row not owned by an evaluator, whatever its role. EvaluationCount is
                    // left at its default.
                    activityCountModel.ActivityCount = await Database.Table<ActivityWrapperSqlModel>()
                                                                   .Where(x => x.OwnedByEvaluator == false)
                                                                   .CountAsync();
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetActivityCount: Error: {ex}");
            }
            return activityCountModel;
        }

        /// <summary>
        /// ActivityCount counts every locally modified row of any role or owner. For teachers,
        /// EvaluationCount counts the subset that is evaluation-role and not evaluator-owned, so
        /// that subset is already included in ActivityCount rather than added to it.
        /// </summary>
        public async Task<ActivityCountModel> GetLocallyModifiedActivityCount()
        {
            var activityCountModel = new ActivityCountModel();
            try
            {
                activityCountModel.ActivityCount = await Database.Table<ActivityWrapperSqlModel>()
                                                                  .Where(x => x.LocallyModified == true)
                                                                  .CountAsync();
                if (App.UserManager.GetCurrentUser()?.UserType == CommonClass.UserType.Teacher)
                {
                    string evaluation = formEvalRole.evaluation.ToString();
                    activityCountModel.EvaluationCount = await Database.Table<ActivityWrapperSqlModel>()
                                                                       .Where(x => x.LocallyModified == true && x.EvalRole == evaluation && x.OwnedByEvaluator == false)
                                                                       .CountAsync();
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetOfflineActivtyCount: Error: {ex}");
            }
            return activityCountModel;
        }
        /// <summary>
        /// Deletes every row whose Guid equals the argument. A null, empty or whitespace guid is
        /// ignored so it cannot match rows by accident.
        /// </summary>
        public async Task DeleteActivityWrapperSql(string activityGuid)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(activityGuid))
                {
                    await Database.Table<ActivityWrapperSqlModel>().DeleteAsync(x => x.Guid == activityGuid);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: DeleteActivityWrapperSql: Error: {ex}");
            }
        }


        /// <summary>
        /// Returns null both when no row matches and when the query throws, so a caller cannot tell
        /// these two cases apart.
        /// </summary>
        public async Task<ActivityWrapperSqlModel?> GetActivityWrapperSqlbyGUID(string activityGuid)
        {
            try
            {
                var result = await Database.Table<ActivityWrapperSqlModel>()
                                                   .FirstOrDefaultAsync(x => x.Guid == activityGuid);
                return result;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetActivityWrapperSqlbyGUID: Error: {ex}");
                return null;
            }
        }

        // The form wrapper
        public async Task InsertIntoFormList(FormWrapperSqlModel formWrapper)
        {
            // InsertOrReplace means a wrapper with an existing primary key overwrites the stored
            // row instead of adding a second one.
            try
            {
                if (formWrapper is not null)
                {
                    await Database.InsertOrReplaceAsync(formWrapper);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: InsertIntoFormList: Error: {ex}");
            }
        }
        /// <summary>
        /// By default only forms the user can create are returned. Pass getAll to include the
        /// read-only ones as well.
        /// </summary>
        public async Task<List<FormWrapperSqlModel>> ReadFormList(bool getAll = false)
        {
            try
            {
                if (getAll)
                {
                    return await Database.Table<FormWrapperSqlModel>().ToListAsync();
                }

                return await Database.Table<FormWrapperSqlModel>().Where(x => x.CanCreate).ToListAsync();
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: ReadFormList: Error: {ex}");
                return [];
            }
        }
        public async Task<FormWrapperSqlModel?> GetActivityFormWrapper(string formID)
        {
            try
            {
                var activityFormWrapper = await Database.Table<FormWrapperSqlModel>()
                                                        .FirstOrDefaultAsync(x => x.FormId == formID);
                return activityFormWrapper;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetActivityFormWrapper: Error: {ex}");
                return null;
            }
        }

        // The form list wrapper
        public async Task<List<ListWrapperSqlModel>> GetListWrappersForForm(string formId)
        {
            try
            {
                var activityFormListWrapper = await Database.Table<ListWrapperSqlModel>()
                                                             .Where(x => x.FormID == formId).ToListAsync();
                return activityFormListWrapper;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetOfflineListWrapper: Error: {ex}");
                return [];
            }
        }
        public async Task UpdateListWrapper(ListWrapperSqlModel list)
        {
            try
            {
                if (list is not null)
                {
                    await Database.InsertOrReplaceAsync(list);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: UpdateListWrapper: Error: {ex}");
            }
        }

        // Form sections
        public async Task<List<FormSectionSqlModel>> GetSectionsForForm(string formId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(formId))
                {
                    return [];
                }
                var sections = await Database.Table<FormSectionSqlModel>().Where(x => x.FormID == formId).ToListAsync();
                return sections;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetFormSections: Error: {ex}");
                return [];
            }
        }

        /// <summary>
        /// Maps each section Name of the form to its IsExpanded flag. Two sections with the same
        /// Name make ToDictionary throw, and the catch then returns an empty dictionary instead of
        /// a partial one.
        /// </summary>
        public async Task<Dictionary<string, bool>> GetSectionsStateForFormAsDict(string formId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(formId))
                {
                    return new Dictionary<string, bool>();
                }
                var sectionsState = (await Database.Table<FormSectionSqlModel>().Where(x => x.FormID == formId).ToListAsync()).ToDictionary(x => x.Name, x => x.IsExpanded);
                return sectionsState;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetFormSections: Error: {ex}");
                return new Dictionary<string, bool>();
            }
        }

        /// <summary>
        /// Counts sections across all forms, not for one form.
        /// </summary>
        public async Task<int> GetFormSectionsCount()
        {
            try
            {
                int count = await Database.Table<FormSectionSqlModel>().CountAsync();
                return count;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetFormSectionsCount: Error: {ex}");
                return 0;
            }
        }
        /// <summary>
        /// Inserts the batch in one transaction under the shared semaphore. A duplicate primary key
        /// rolls back the whole batch.
        /// </summary>
        public async Task InsertIntoFormSections(List<FormSectionSqlModel> sections)
        {
            try
            {
                if (sections is null or { Count: 0 })
                {
                    return;
                }
                await processAllAsyncSemaphore.WaitAsync();
                try
                {
                    await Database.InsertAllAsync(sections, runInTransaction: true);
                }
                finally
                {
                    processAllAsyncSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: InsertIntoFormSections: Error: {ex}");
            }
        }
        public async Task UpdateFormSections(List<FormSectionSqlModel> sections)
        {
            try
            {
                if (sections is null or { Count: 0 })
                {
                    return;
                }
                await processAllAsyncSemaphore.WaitAsync();
                try
                {
                    // UpdateAllAsync matches rows by primary key and does not insert. A section
                    // that was never stored is not added by this call.
                    await Database.UpdateAllAsync(sections, runInTransaction: true);
                }
                finally
                {
                    processAllAsyncSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: UpdateFormSections: Error: {ex}");
            }
        }

        /// <summary>
        /// Deletes each section by its primary key, one call per section and outside any
        /// transaction. An exception midway leaves the earlier deletions in place.
        /// </summary>
        public async Task DeleteFormSections(List<FormSectionSqlModel> sections)
        {
            try
            {
                if (sections is null or { Count: 0 })
                {
                    return;
                }
                foreach (var section in sections)
                {
                    await Database.DeleteAsync(section);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: DeleteFormSections: Error: {ex}");
            }
        }

        /// <summary>
        /// Derives the user type from the forms the user can create: an evaluation-role form means
        /// Teacher, otherwise an evaluable-role form means Student, otherwise General. Teacher is
        /// checked first, so a user with both kinds of form is a Teacher. Any error also yields
        /// General.
        /// </summary>
        public async Task<CommonClass.UserType> GetUserType()
        {
            try
            {
                string evaluation = formEvalRole.evaluation.ToString();
                var teacherFormWrapper = await Database.Table<FormWrapperSqlModel>()
                                                        .Where(x => x.CanCreate).FirstOrDefaultAsync(x => x.EvalRole == evaluation);
                if (teacherFormWrapper is not null)
                {
                    return CommonClass.UserType.Teacher;
                }

                string evaluable = formEvalRole.evaluable.ToString();
                var studentFormWrapper = await Database.Table<FormWrapperSqlModel>()
                                                      .Where(x => x.CanCreate).FirstOrDefaultAsync(x => x.EvalRole == evaluable);

                if (studentFormWrapper is not null)
                {
                    return CommonClass.UserType.Student;
                }

                return CommonClass.UserType.General;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetUserType: Error: {ex}");
                return CommonClass.UserType.General;
            }
        }

        public async Task InsertIntoActivityContent(ActivityContentsSqlModel activityContentsSqlModel)
        {
            try
            {
                if (activityContentsSqlModel // Not null
                    is not null)
                {
                    // Upserts by primary key, so saving the same activity's contents again
                    // replaces the stored row.
                    await Database.InsertOrReplaceAsync(activityContentsSqlModel);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: InsertIntoActivityContent: Error: {ex}");
            }
        }

        // Activities Detail

        public async Task<HashSet<string>> GetActivitiesDetailGUIDs()
        {
            // Every contents row is loaded in full just to collect its ID. The HashSet drops
            // duplicate IDs and supports fast membership checks.
            try
            {
                var activityContents = await Database.Table<ActivityContentsSqlModel>().ToListAsync();
                return new HashSet<string>(activityContents.Select(x => x.ID));
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetActivitiesDetailGUIDs: Error: {ex}");
                return [];
            }
        }
        public async Task<ActivityContentsSqlModel?> GetActivitiesDetailByGUID(string activityGUID)
        {
            try
            {
                return await Database.Table<ActivityContentsSqlModel>().FirstOrDefaultAsync(x => x.ID == activityGUID);
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetActivitiesDetailByGUID: Error: {ex}");
                return null;
            }
        }

        // List Items
        /// <summary>
        /// Inserts new and updates existing list items.
        /// </summary>
        /// <param name="newListItems">Items to be inserted.</param>
        /// <param name="existingListItems">Items to be updated.</param>
        /// <returns></returns>
        public async Task InsertIntoListItems(List<ListItemSqlModel>? newListItems, List<ListItemSqlModel>? existingListItems)
        {
            try
            {
                if (newListItems is not null and { Count: > 0 })
                {
                    await processAllAsyncSemaphore.WaitAsync();
                    try
                    {
                        await Database.InsertAllAsync(newListItems, runInTransaction: true);
                    }
                    finally
                    {
                        processAllAsyncSemaphore.Release();
                    }
                }

                if (existingListItems is not null and { Count: > 0 })
                {
                    await processAllAsyncSemaphore.WaitAsync();
                    try
                    {
                        await Database.UpdateAllAsync(existingListItems, runInTransaction: true);
                    }
                    finally
                    {
                        processAllAsyncSemaphore.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: InsertIntoListItems: Error: {ex}");
            }
        }

        public async Task<List<ListItemSqlModel>> GetAllListItemsForForm(string formId)
        {
            try
            {
                var listItems = await Database.Table<ListItemSqlModel>()
                                          .Where(x => x.FormID == formId)
                                          .ToListAsync();
                return listItems;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetAllListItemsForForm: Error: {ex}");
                return [];
            }
        }

        /// <summary>
        /// Returns the direct children of parentId within one list of one form, sorted by Ordinal
        /// so the stored display order is kept.
        /// </summary>
        public async Task<List<ListItemSqlModel>> GetChildListItems(string formId, string listId, string parentId)
        {
            try
            {
                var listItems = await Database.Table<ListItemSqlModel>()
                                              .Where(x => x.FormID == formId && x.ListID == listId && x.ParentID == parentId)
                                              .OrderBy(x => x.Ordinal)
                                              .ToListAsync();
                return listItems;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetChildListItems: Error: {ex}");
                return [];
            }
        }
        public async Task<List<ListItemSqlModel>> GetAllListItems(string formId, string listId)
        {
            try
            {
                var listItems = await Database.Table<ListItemSqlModel>()
                                              .Where(x => x.FormID == formId && x.ListID == listId)
                                              .ToListAsync();
                return listItems;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetAllListItems: Error: {ex}");
                return [];
            }
        }

        public async Task<ImmutableDictionary<string, ListItemSqlModel>> GetListItemsAsDict(string formId, string listId)
        {
            try
            {
                var listItems = await Database.Table<ListItemSqlModel>()
                                                .Where(x => x.FormID == formId
                                                            && x.ListID == listId)
                                                .ToListAsync();
                // DistinctBy keeps the first row returned for each ItemID, so duplicate ItemIDs
                // cannot make ToImmutableDictionary throw. For example, two rows with ItemID "a"
                // leave a single entry for "a".
                return listItems.DistinctBy(x => x.ItemID).ToImmutableDictionary(x => x.ItemID, x => x);
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetListItemsIdsAsDict: Error: {ex}");
                return ImmutableDictionary<string, ListItemSqlModel>.Empty;
            }
        }

        /// <summary>
        /// Looks up the exact item first. If none exists, it falls back to the list's row marked
        /// Other. A non-null result therefore does not guarantee that ItemID equals itemId, and
        /// callers should check the Other flag.
        /// </summary>
        public async Task<ListItemSqlModel?> GetListItem(string formId, string listId, string itemId)
        {
            try
            {
                var item = await Database.Table<ListItemSqlModel>()
                                         .FirstOrDefaultAsync(x => x.FormID == formId && x.ListID == listId && x.ItemID == itemId);
                item ??= await Database.Table<ListItemSqlModel>()
                                       .FirstOrDefaultAsync(x => x.FormID == formId && x.ListID == listId && x.Other == true); // "Other" contains the custom text
                return item;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetListItem: Error: {ex}");
                return null;
            }
        }
        /// <summary>
        /// Deletes the ListItem(s)
        /// </summary>
        /// <param name="listItems">Items to be deleted.</param>
        /// <returns></returns>
        public async Task DeleteListItems(List<ListItemSqlModel> listItems)
        {
            try
            {
                if (listItems is not null and { Count: > 0 })
                {
                    foreach (var item in listItems)
                    {
                        await Database.DeleteAsync(item);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: DeleteListItems: Error: {ex}");
            }
        }
        /// <summary>
        /// This overload deletes by integer primary key rather than by model, one call per id. Ids
        /// with no row are passed through each delete call in turn.
        /// </summary>
        public async Task DeleteListItems(List<int> listItemsIds)
        {
            try
            {
                if (listItemsIds is not null and { Count: > 0 })
                {
                    foreach (var itemId in listItemsIds)
                    {
                        await Database.DeleteAsync<ListItemSqlModel>(itemId);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: DeleteListItems: Error: {ex}");
            }
        }

        // Activity Tombstone
        public async Task InsertIntoActivityTombStone(ActivityTombstone activityTombstone)
        {
            // InsertOrReplace keeps at most one tombstone per primary key.
            try
            {
                await Database.InsertOrReplaceAsync(activityTombstone);
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: InsertIntoActivityTombStone: Error: {ex}");
            }
        }
        public async Task DeleteActivityTombStone(string activityGuid)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(activityGuid))
                {
                    // Removes every tombstone for the guid. A blank guid is ignored.
                    await Database.Table<ActivityTombstone>().DeleteAsync(x => x.Guid == activityGuid);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: DeleteActivityTombStone: Error: {ex}");
            }
        }
        public async Task<List<ActivityTombstone>> GetActivityTombstone()
        {
            try
            {
                var tombstones = await Database.Table<ActivityTombstone>()
                                                .ToListAsync();
                return tombstones;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: GetActivityTombstone: Error: {ex}");
                return [];
            }
        }
        /// <summary>
        /// Closes the active connection and immediately swaps in a fresh in-memory one, so later
        /// calls find an open connection rather than a closed one. Reads against it hit missing
        /// tables, and their catch blocks return empty results. This method does not catch
        /// exceptions itself.
        /// </summary>
        public async Task CloseConnection()
        {
            await Database.CloseAsync();

            // Setup an empty_sqlite_file. This is to prevent the app from crashing when the database is being closed.
            Database = new SQLiteAsyncConnection(":memory:", true);
        }
        /// <summary>
        /// Deletes the database file of the named user from AppDataDirectory. When the file belongs
        /// to the current user, it first drops the version table and closes the connection. Nothing
        /// happens when the file does not exist. Afterwards Database is the in-memory placeholder
        /// until StartDatabaseEngine runs again.
        /// </summary>
        public async Task RemoveDatabase(string databaseName, bool isRemovingCurrentUser = false)
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, databaseName + ".sqlite");
            var fi = new FileInfo(path);
            App.Log($" -> SQL: RemoveDatabase: {path} isRemovingCurrentUser: {isRemovingCurrentUser}");
            try
            {
                if (fi.Exists)
                {
                    // Dropping the version table before deleting means that, if the file survives,
                    // the next SetupDatabase finds no version and rebuilds every table.
                    if (isRemovingCurrentUser)
                    {
                        // Delete the version table to make sure the data is cleared when user sign out in and signing in with the same user.
                        await Database.DropTableAsync<DatabaseMetadata>();

                        // If we delete the database file of the current user, the app crashes right away
                        // Need to close the connection to the database and then delete the file
                        await CloseConnection();
                        // Perform garbage collection. Otherwise, the file will be locked.
                        GC.Collect();
                        // Waiting for finalizers lets closed SQLite handles release their lock on
                        // the file before it is deleted.
                        GC.WaitForPendingFinalizers();
                        App.Log(" -> SQL: RemoveDatabase: Closed connection for current user");
                    }
                    // For a user other than the current one, the file is deleted without touching
                    // the active connection.
                    fi.Delete();
                    App.Log(" -> SQL: RemoveDatabase: Deleted");
                }
            }
            catch (Exception ex)
            {
                // On any failure, including a failed close or drop, the file deletion is attempted
                // once more before the error is logged.
                fi.Delete(); // If we can't close the connection then delete the file
                App.Log($" -> SQL: RemoveDatabase: Error: {ex}");
            }
        }

        /// <summary>
        /// Keeps one dictation per activity. If a row already exists for the same ActivityGuid, its
        /// Id is copied onto the incoming model so InsertOrReplace overwrites that row. For
        /// example, saving twice for activity "x" leaves one row. A null dictation does nothing.
        /// </summary>
        public async Task SaveDictation(NoteDictationSqlModel? dictation)
        {
            try
            {
                if (dictation != null)
                {
                    // LoadDictation returns null on errors as well, so a failed lookup makes this
                    // save insert a new row.
                    var existingDictation = await LoadDictation(dictation.ActivityGuid);
                    if (existingDictation != null)
                    {
                        dictation.Id = existingDictation.Id;
                    }

                    await Database.InsertOrReplaceAsync(dictation);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: SaveDictation: Error: {ex}");
            }
        }

        /// <summary>
        /// Returns the first dictation stored for the activity, or null when there is none or the
        /// query throws.
        /// </summary>
        public async Task<NoteDictationSqlModel?> LoadDictation(string activityGuid)
        {
            try
            {
                var existingDictation = await Database.Table<NoteDictationSqlModel>().FirstOrDefaultAsync(x => x.ActivityGuid == activityGuid);
                return existingDictation;
            }
            catch (Exception ex)
            {
                App.Log($" -> SQL: LoadDictation: Error: {ex}");
            }

            return null;
        }
    }
}
