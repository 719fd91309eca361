using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Xunit;

namespace MythrilInstaller.Tests;

/// <summary>
/// Runs the program's Main on an STA thread, as the program starts, while a WinForms timer plays
/// the steps in turn: each is retried every tick until it returns true. Message boxes and dialogs
/// are Forms in Application.OpenForms under Mono, so a step answers one by its title.
/// </summary>
internal static class Ui
{
    // Every run shares one STA thread: under Mono an await in a message loop resumes on the first
    // thread that ran one, so RunInstallAsync would never resume on a second thread.
    private static readonly BlockingCollection<Action> Jobs = StartThread();

    private static BlockingCollection<Action> StartThread()
    {
        var jobs = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return jobs;
    }

    public static void Run(string[] args, params Func<bool>[] steps)
    {
        Exception? failure = null;
        var done = 0;
        var finished = new ManualResetEventSlim();
        Jobs.Add(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // After a failed step each tick closes the topmost window, so that Main returns and
                // the test reports the failure; a window under a modal one would ignore Close.
                if (failure != null) Application.OpenForms.Cast<Form>().LastOrDefault()?.Close();
                else try
                {
                    if (done < steps.Length && steps[done]()) done++;
                }
                catch (Exception ex) { failure = ex; }
            };
            timer.Start();
            try { typeof(SetupForm).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
            catch (Exception ex) { failure ??= ex; }
            finished.Set();
        });
        if (!finished.Wait(TimeSpan.FromSeconds(20)))
        {
            // Closing the windows frees the shared thread for the tests that follow.
            failure ??= new TimeoutException($"still waiting at step {done + 1}");
            finished.Wait(TimeSpan.FromSeconds(10));
        }
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        Assert.Equal(steps.Length, done);
    }

    public static Form? Window(string title) =>
        Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);

    public static IEnumerable<T> All<T>(Control parent) where T : Control =>
        parent.Controls.Cast<Control>().SelectMany(c => All<Control>(c).Prepend(c)).OfType<T>();

    /// <summary>Clicks from the message queue, so that a dialog the click opens does not block the timer.</summary>
    public static void Click(Form form, string text) =>
        form.BeginInvoke(new Action(All<Button>(form).Single(b => b.Text == text).PerformClick));

    public static bool Answer(string title, DialogResult result)
    {
        var box = Window(title);
        if (box == null) return false;
        box.DialogResult = result;
        return true;
    }
}
