/// <summary>
/// Task contract with activation, a completion flag, progress against a total, display texts, and
/// listeners that receive updates through ITaskListener.
/// </summary>
public interface ITask
{
    void Activate();

    bool IsCompleted { get; }

    string description { get; }

    string longDescription { get; }

    int progress { get; }

    int totalProgress { get; }

    string name { get; }

    string iconPath { get; }

    bool isSubTask { get; }

    string tutorialLink { get; }

    void Loaded();

    void AddListener(ITaskListener subscriber);

    void RemoveListener(ITaskListener subscriber);

    void Deactivate();
}
