namespace PrivaVex.Migration.ViewModels;

/// <summary>The wizard steps of the migration flow.</summary>
public enum MigrationWizardStep
{
    /// <summary>Choose the source disk.</summary>
    Source,

    /// <summary>Choose the target disk.</summary>
    Target,

    /// <summary>Review the plan.</summary>
    Plan,

    /// <summary>Run the migration.</summary>
    Execute,

    /// <summary>Migration finished.</summary>
    Done,
}
