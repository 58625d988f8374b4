namespace OrganizadorProyectos.Tests;

/// <summary>
/// Drives a shown form as a user would: finds its controls and clicks its buttons, and answers
/// the message boxes that a click opens.
/// </summary>
internal static class FormDriver
{
    public static T Find<T>(Control parent, Func<T, bool>? match = null) where T : Control
    {
        return All<T>(parent).First(control => match?.Invoke(control) ?? true);
    }

    /// <summary>
    /// Clicks the button with that text and returns how many modal windows it opened.
    /// </summary>
    public static int Click(Control parent, string text, DialogResult answer = DialogResult.OK)
    {
        // A timer ticks inside the modal window's own loop and closes it with the given answer.
        var answered = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
            {
                box.DialogResult = answer;
                answered++;
            }
        };
        timer.Start();
        Find<Button>(parent, button => button.Text == text).PerformClick();
        return answered;
    }

    private static IEnumerable<T> All<T>(Control parent) where T : Control
    {
        foreach (Control control in parent.Controls)
        {
            if (control is T match)
            {
                yield return match;
            }

            foreach (var child in All<T>(control))
            {
                yield return child;
            }
        }
    }
}
