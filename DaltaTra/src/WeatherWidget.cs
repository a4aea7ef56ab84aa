/*
 * Shows the current weather for one saved city and lets the user search for and pick that city.
 * Start or a timer tick calls Read, which downloads the current conditions, stores them in the
 * shared reading and message fields and calls Publish. Publish tells the bar to refresh the badge
 * and redraws any open panel. Configure builds the city search, whose result buttons save the
 * chosen city and call Read at once. Stop cancels the download and clears the callback, and Read
 * then does nothing until Start runs again.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DaltaTra;

internal sealed class WeatherWidget : IBarWidget
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Read and the fields it sets are only touched from
    /// that thread.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer refresh = new() { Interval = TimeSpan.FromMinutes(20) };
    private Conditions? reading; private WeatherCity? city; private string message = ""; private Action? changed;
    private CancellationTokenSource? request;
    public string Id => "weather"; public string Name => "Weather"; public string Hint => "Open-Meteo · Choose a city below";
    public string Glyph => "\uE706";
    public string Badge => reading is null ? "" : $"{reading.temperature_2m:0}°";
    /// <summary>
    /// The tick reuses the current city, so a refresh keeps both the selection and the last
    /// reading.
    /// </summary>
    public WeatherWidget() => refresh.Tick += (_, _) => Read(city);

    public void Start(App app, Action changed)
    {
        this.changed = changed;
        // Preview mode shows a fixed sample and never starts the timer or makes a network call.
        if (Paths.Preview) { city = new("Phoenix, Arizona", 33.45, -112.07); reading = new(72, 1, 27, 5); return; }
        Read(app.Settings.City); refresh.Start();
    }
    /// <summary>
    /// Clearing changed makes any later Read return at once.
    /// </summary>
    public void Stop() { refresh.Stop(); request?.Cancel(); request?.Dispose(); request = null; reading = null; changed = null; }
    private event Action? redraw;
    private void Publish() { changed?.Invoke(); redraw?.Invoke(); }
    /// <summary>
    /// Every call publishes twice: once with a status message and again with the result.
    /// </summary>
    private async void Read(WeatherCity? selected)
    {
        if (Paths.Preview || changed is null) return;
        // Cancels the earlier download so a slower, older reply cannot overwrite a newer one.
        request?.Cancel(); request?.Dispose();
        // A new city drops the old reading, so the badge never shows another city's temperature.
        // The same city keeps it, so a failed refresh can still report "Offline · last reading".
        if (city != selected) reading = null;
        city = selected; message = city is null ? "Choose a city in Seltabex Settings." : "Checking the sky…"; Publish();
        if (city is null) return;
        request = new CancellationTokenSource(); var token = request.Token;
        try
        {
            // Invariant formatting always writes coordinates with a decimal point, such as 33.45,
            // whatever the user's culture.
            var url = FormattableString.Invariant($"https://api.open-meteo.com/v1/forecast?latitude={city.Latitude}&longitude={city.Longitude}&current=temperature_2m,weather_code,relative_humidity_2m,wind_speed_10m&temperature_unit=fahrenheit&wind_speed_unit=mph");
            var response = await http.GetFromJsonAsync<Forecast>(url, token);
            // A newer Read or Stop has replaced this request, so its result is thrown away.
            if (token.IsCancellationRequested) return;
            // An empty body is thrown and handled as a failed download.
            reading = response?.current ?? throw new HttpRequestException(); message = $"Updated {DateTime.Now:h:mm tt}";
        }
        catch (Exception) { if (token.IsCancellationRequested) return; message = reading is null ? "Weather unavailable" : "Offline · last reading"; }
        Publish();
    }

    public void Configure(Panel settings, App app)
    {
        var choices = new StackPanel();
        var row = new DockPanel { Margin = new Thickness(5, 8, 0, 4) };
        var search = WidgetUI.Chip("Find city", "Search Open-Meteo for a city");
        var input = new TextBox
        {
            Foreground = WidgetUI.Resource<Brush>("Blush"),
            Background = WidgetUI.Resource<Brush>("Panel"),
            CaretBrush = WidgetUI.Resource<Brush>("Petal"),
            BorderBrush = WidgetUI.Resource<Brush>("Rose"),
            VerticalContentAlignment = VerticalAlignment.Center,
            MaxLength = 100,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(0, 0, 8, 0)
        };
        AutomationProperties.SetName(input, "City name");
        DockPanel.SetDock(search, Dock.Right);
        row.Children.Add(search); row.Children.Add(input);
        var selected = WidgetUI.LabelText(Paths.Preview ? "Phoenix, Arizona" : app.Settings.City?.Name ?? "No city selected", 14, "Petal");
        selected.Margin = new Thickness(5, 0, 0, 6);
        settings.Children.Add(row); settings.Children.Add(selected); settings.Children.Add(choices);
        async void Search()
        {
            var query = input.Text.Trim();
            // A disabled button means a search is already running. This stops Enter from starting
            // a second, overlapping search.
            if (Paths.Preview || !search.IsEnabled) return;
            choices.Children.Clear();
            // A one-letter query such as "a" shows a hint and makes no request.
            if (query.Length < 2) { choices.Children.Add(WidgetUI.LabelText("Enter at least two characters.", 14, "Dim")); return; }
            search.IsEnabled = false;
            try
            {
                // The query is escaped before it joins the URL, and the service returns at most
                // five matches.
                var response = await http.GetFromJsonAsync<Matches>("https://geocoding-api.open-meteo.com/v1/search?count=5&name=" + Uri.EscapeDataString(query));
                foreach (var match in response?.results ?? [])
                {
                    // Empty parts are skipped and repeated parts are merged, so a place whose
                    // region matches its name shows as "Name, Country".
                    var name = string.Join(", ", new[] { match.name, match.admin1, match.country }.Where(s => !string.IsNullOrEmpty(s)).Distinct());
                    var button = WidgetUI.Chip(name, name);
                    button.Click += (_, _) =>
                    {
                        // The choice is saved first, then read at once instead of waiting for the
                        // next timer tick.
                        app.Settings.City = new WeatherCity(name, match.latitude, match.longitude);
                        app.Settings.Save();
                        selected.Text = name; input.Clear(); choices.Children.Clear(); Read(app.Settings.City);
                    };
                    choices.Children.Add(button);
                }
                if (choices.Children.Count == 0) choices.Children.Add(WidgetUI.LabelText("No matching cities.", 14, "Dim"));
            }
            catch (Exception) { choices.Children.Add(WidgetUI.LabelText("City search unavailable. Try again later.", 14, "Dim")); }
            finally { search.IsEnabled = true; }
        }
        search.Click += (_, _) => Search();
        input.KeyDown += (_, e) => { if (e.Key == Key.Enter) Search(); };
    }

    public void Open(Panel body, App app, Action close)
    {
        void Draw()
        {
            body.Children.Clear();
            if (city is not null) body.Children.Add(WidgetUI.LabelText(city.Name, 19, "Blush"));
            if (reading is not null)
            {
                // Badge already ends in a degree sign, so only the F is added.
                body.Children.Add(WidgetUI.LabelText($"{Badge}F   ·   {WidgetRules.Sky(reading.weather_code)}", 28, "Petal"));
                body.Children.Add(WidgetUI.LabelText($"{reading.relative_humidity_2m}% humidity     /     {reading.wind_speed_10m:0} mph wind", 15, "Blush"));
            }
            body.Children.Add(WidgetUI.LabelText((Paths.Preview ? "Updated 8:45 PM" : message) + "   ·   Open-Meteo", 13, "Dim"));
            var settings = WidgetUI.Chip("Choose city", "Open widget settings"); settings.Margin = new Thickness(0, 12, 0, 0);
            settings.Click += (_, _) => { close(); SettingsWindow.ShowFor(app, "Widgets"); };
            body.Children.Add(settings);
        }
        Draw();
        // Draw is subscribed only while the body is loaded, so Publish never redraws a closed
        // panel.
        body.Loaded += (_, _) => redraw += Draw;
        body.Unloaded += (_, _) => redraw -= Draw;
    }

    private sealed record Place(string name, string admin1, string country, double latitude, double longitude);
    private sealed record Matches(Place[] results);
    private sealed record Conditions(double temperature_2m, int weather_code, int relative_humidity_2m, double wind_speed_10m);
    private sealed record Forecast(Conditions current);
}
