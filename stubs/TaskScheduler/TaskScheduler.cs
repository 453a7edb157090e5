// Stand-in, not the Windows Task Scheduler: the members of Microsoft.Win32.TaskScheduler that the
// web app calls. Each registered task (path, description, triggers, actions, enabled, principal)
// is kept as one JSON file, <task name>.json, in the folder named by the environment variable
// TASKSCHEDULER_FOLDER (default: TaskScheduler under the temp folder), so every process sees the
// same tasks. It runs nothing by itself: a task's action is run by hand (README).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskCreation { CreateOrUpdate = 6 }

    public enum TaskLogonType { Password = 1, S4U = 2, InteractiveToken = 3, ServiceAccount = 5 }

    [Flags]
    public enum DaysOfTheWeek : short { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64 }

    [Flags]
    public enum MonthsOfTheYear : short { AllMonths = 0xFFF }

    public sealed class TaskService : IDisposable
    {
        internal static string Folder =>
            Environment.GetEnvironmentVariable("TASKSCHEDULER_FOLDER") is { Length: > 0 } folder ? folder : Path.Combine(Path.GetTempPath(), "TaskScheduler");

        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>The registered task of this path, or null.</summary>
        public Task GetTask(string taskPath) => File.Exists(TaskFolder.FileOf(taskPath)) ? Task.Read(TaskFolder.FileOf(taskPath)) : null;

        public void Dispose() { }
    }

    public sealed class TaskFolder
    {
        /// <summary>
        /// Only the last path segment names the file, so tasks with the same name in different
        /// folders share one file here. In Windows Task Scheduler they are separate tasks.
        /// </summary>
        internal static string FileOf(string path) => Path.Combine(TaskService.Folder, path.Split('\\', '/').Last() + ".json");

        public IEnumerable<Task> AllTasks =>
            Directory.Exists(TaskService.Folder) ? Directory.GetFiles(TaskService.Folder, "*.json").Select(Task.Read).ToList() : new List<Task>();

        /// <summary>Creates or replaces the task. The principal is the account given here; the password is not kept.</summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId,
            string password = null, TaskLogonType logonType = TaskLogonType.S4U, string sddl = null)
        {
            // createType and sddl are ignored here. Windows applies the security descriptor given
            // in sddl to the registered task.
            definition.Principal.UserId = userId;
            definition.Principal.LogonType = logonType;
            var task = new Task { Path = path, Definition = definition };
            task.Write();
            return task;
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            var file = FileOf(name);
            if (File.Exists(file)) File.Delete(file);
            else if (exceptionOnNotExists) throw new FileNotFoundException("The task does not exist.", name);
        }
    }

    public sealed class Task
    {
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

        [JsonInclude] public string Path { get; internal set; }
        [JsonInclude] public TaskDefinition Definition { get; internal set; }
        [JsonInclude, JsonPropertyName("Enabled")] private bool _enabled = true;

        [JsonIgnore] public string Name => Path.Split('\\', '/').Last();

        [JsonIgnore]
        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; Write(); }
        }

        /// <summary>Nothing runs here, so there is nothing to stop.</summary>
        public void Stop() { }

        internal static Task Read(string file) => JsonSerializer.Deserialize<Task>(File.ReadAllText(file), Json);

        internal void Write()
        {
            Directory.CreateDirectory(TaskService.Folder);
            File.WriteAllText(TaskFolder.FileOf(Path), JsonSerializer.Serialize(this, Json));
        }
    }

    public sealed class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; set; } = new RegistrationInfo();
        public List<Trigger> Triggers { get; set; } = new List<Trigger>();
        public List<ExecAction> Actions { get; set; } = new List<ExecAction>();
        public TaskPrincipal Principal { get; set; } = new TaskPrincipal();
    }

    public sealed class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public sealed class TaskPrincipal
    {
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; }
    }

    public sealed class ExecAction
    {
        public ExecAction(string path = null, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public sealed class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
        public TimeSpan Duration { get; set; }
    }

    [JsonDerivedType(typeof(TimeTrigger), "Time")]
    [JsonDerivedType(typeof(DailyTrigger), "Daily")]
    [JsonDerivedType(typeof(WeeklyTrigger), "Weekly")]
    [JsonDerivedType(typeof(MonthlyTrigger), "Monthly")]
    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; }
        public RepetitionPattern Repetition { get; set; } = new RepetitionPattern();
    }

    public sealed class TimeTrigger : Trigger { }

    public sealed class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval = 1) { DaysInterval = daysInterval; }
        public short DaysInterval { get; set; }
    }

    public sealed class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek = DaysOfTheWeek.Sunday, short weeksInterval = 1)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }
    }

    public sealed class MonthlyTrigger : Trigger
    {
        public MonthlyTrigger(int dayOfMonth = 1, MonthsOfTheYear monthsOfYear = MonthsOfTheYear.AllMonths)
        {
            DaysOfMonth = new[] { dayOfMonth };
            MonthsOfYear = monthsOfYear;
        }

        [JsonConstructor]
        private MonthlyTrigger() { }

        public int[] DaysOfMonth { get; set; }
        public MonthsOfTheYear MonthsOfYear { get; set; }
    }
}
