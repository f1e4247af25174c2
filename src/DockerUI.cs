using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DesignGrabberDocker
{
    // The docker CorelDRAW creates from this add-in, with its Application object: sign in, run an
    // action on an image, make a font, and open Corel Automation.
    public class DockerUI : UserControl
    {
        readonly object app;
        readonly DgClient client = new DgClient();
        TextBox email, prompt, toolId;
        PasswordBox password;
        StackPanel signIn, account;
        TextBlock who, status;

        public DockerUI(object app)
        {
            this.app = app;
            Background = Theme.B(Theme.Bg);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Styles.Apply(this);
            Theme.Apply(this);
            Build();
            ShowAccount();
        }

        void Build()
        {
            var sp = new StackPanel { Margin = new Thickness(12) };
            signIn = new StackPanel();
            email = Field(signIn, "Email", new TextBox());
            password = Field(signIn, "Password", new PasswordBox());
            signIn.Children.Add(Btn("Sign in", () => Job("Sign in", async () =>
            {
                await client.Login(email.Text.Trim(), password.Password);
                password.Clear();
                ShowAccount();
                Say("Signed in.");
            })));
            sp.Children.Add(signIn);

            account = new StackPanel();
            who = new TextBlock { Foreground = Theme.B(Theme.Txt), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            account.Children.Add(who);
            account.Children.Add(Btn("Refresh", () => Job("Refresh", Refresh)));
            account.Children.Add(Btn("Sign out", () => { client.SignOut(); ShowAccount(); Say("Signed out."); }));
            sp.Children.Add(account);

            prompt = Field(sp, "Prompt", new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54 });
            toolId = Field(sp, "Tool id", new TextBox());
            sp.Children.Add(Btn("Run...", () => Job("Run", Run)));
            sp.Children.Add(Btn("Make a font...", () => Job("Make a font", MakeFont)));
            sp.Children.Add(Btn("Corel Automation...", () => AutomationWindow.Open(app)));

            status = new TextBlock { Foreground = Theme.B(Theme.Txt3), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Text = "Ready." };
            sp.Children.Add(status);
            Content = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        static T Field<T>(Panel parent, string label, T box) where T : Control
        {
            parent.Children.Add(new TextBlock { Text = label, Foreground = Theme.B(Theme.Txt2), Margin = new Thickness(0, 6, 0, 2) });
            box.Background = Theme.B(Theme.Sunk);
            box.Foreground = Theme.B(Theme.Txt);
            box.BorderBrush = Theme.B(Theme.Line2);
            box.Padding = new Thickness(4);
            parent.Children.Add(box);
            return box;
        }

        static Button Btn(string text, Action click)
        {
            var b = new Button { Content = text, Height = 30, Margin = new Thickness(0, 8, 0, 0), Background = Theme.B(Theme.Panel2), Foreground = Theme.B(Theme.Txt), BorderBrush = Theme.B(Theme.Line2) };
            b.Click += (s, e) => click();
            return b;
        }

        void ShowAccount()
        {
            bool signedIn = client.Account != null;
            signIn.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            account.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            if (signedIn)
                who.Text = (client.Account.Name.Length > 0 ? client.Account.Name : client.Account.Email) + "  ·  " + client.Account.Credits + " credits";
        }

        void Say(string text)
        {
            status.Text = text;
        }

        // Runs one job of the docker; its failure is shown rather than thrown into CorelDRAW.
        async void Job(string title, Func<Task> job)
        {
            try { await job(); }
            catch (DGError e)
            {
                ConfirmDialog.Info(title, e.Message + (e.Refunded
                    ? "\n\nThe charge was given back" + (e.CreditsRefunded > 0 ? ": " + e.CreditsRefunded + " credit(s)." : ".") : ""));
            }
            catch (Exception e) { ConfirmDialog.Info(title + " failed", e.GetType().Name + ": " + e.Message); }
        }

        async Task Refresh()
        {
            await client.Sync();
            ShowAccount();
        }

        static string OpenImage(string title)
        {
            var d = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = "Images|*.png;*.jpg;*.jpeg;*.webp|All files|*.*" };
            return d.ShowDialog() == true ? d.FileName : null;
        }

        async Task Run()
        {
            string image = OpenImage("Choose the artwork");
            if (image == null) return;
            if (!ConfirmDialog.Ask("Run the action", "Send " + Path.GetFileName(image) + " to the server?",
                    new[] { "Tool: " + toolId.Text, "Prompt: " + prompt.Text }, "A run spends credits."))
                return;
            var run = await client.RunAction(image, prompt.Text, null, null, null, toolId.Text, null, Say);
            await Refresh();

            var d = new Microsoft.Win32.SaveFileDialog { Title = "Save the result", Filter = "PNG|*.png", FileName = "result.png" };
            if (d.ShowDialog() != true) return;
            if (!string.IsNullOrEmpty(run.Result)) await client.SaveResult(run.Result, d.FileName);
            // Each layer goes beside the result, numbered: result-1.png, result-2.png, ...
            string stem = Path.Combine(Path.GetDirectoryName(d.FileName), Path.GetFileNameWithoutExtension(d.FileName));
            for (int i = 0; i < run.Layers.Count; i++)
                await client.SaveResult(run.Layers[i].Image, stem + "-" + (i + 1) + ".png");
            await client.AckRecovery(run.RecoveryId);
            Say("Saved " + Path.GetFileName(d.FileName) + (run.Layers.Count > 0 ? " and " + run.Layers.Count + " layers." : "."));
        }

        async Task MakeFont()
        {
            string image = OpenImage("Choose the letters image");
            if (image == null) return;
            var font = await client.GenerateFont(image, Say);
            var d = new Microsoft.Win32.SaveFileDialog { Title = "Save the font", Filter = "TrueType font|*.ttf", FileName = font.FontName + ".ttf" };
            if (d.ShowDialog() == true) File.WriteAllBytes(d.FileName, font.Bytes);
            Say("Font " + font.FontName + " made: " + font.Charged + " credit(s) charged.");
        }
    }
}
