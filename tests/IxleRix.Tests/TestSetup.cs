// The service pipe name is fixed and the forms share one display: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleRix.Tests;

/// <summary>
/// The one UI thread of the test run: Mono's Windows Forms keeps one message loop, so every test that
/// makes controls makes and drives them here.
/// </summary>
static class UiThread
{
    private static readonly Lazy<Control> Loop = new(() =>
    {
        Control? ui = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ui = new Control();
            _ = ui.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    });

    public static Control Control => Loop.Value;

    public static T Run<T>(Func<T> f) => (T)Loop.Value.Invoke(f);

    public static void Run(Action a) => Loop.Value.Invoke(a);
}
