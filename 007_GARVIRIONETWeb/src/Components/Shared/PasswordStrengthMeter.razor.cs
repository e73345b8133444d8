/*
 * Rates the password from the parent and fills the text, CSS class, bar width, icon and suggestion
 * list that its markup shows. Every parameter change runs CalculateStrength, which rebuilds all of
 * these values, so none carry over from the previous password. Six checks each add one point: at
 * least 8 characters, at least 12, a lowercase letter, an uppercase letter, a digit and a listed
 * symbol. The sum is capped at 4, which picks one of four display levels.
 */
using Microsoft.AspNetCore.Components;
using System.Text.RegularExpressions;

namespace GARVIRIO.NET.Web.Components.Shared;

public partial class PasswordStrengthMeter : ComponentBase
{
    [Parameter]
    public string Password { get; set; } = string.Empty;

    private string StrengthText { get; set; } = string.Empty;
    private string StrengthColorClass { get; set; } = string.Empty;
    private string StrengthPercentage { get; set; } = "0%";
    private string StrengthIcon { get; set; } = string.Empty;
    /// <summary>
    /// Reused across calculations and cleared each time, so it only ever holds advice for the
    /// current password.
    /// </summary>
    private List<string> Suggestions { get; set; } = new();
    private int StrengthScore { get; set; }

    protected override void OnParametersSet()
    {
        CalculateStrength();
    }

    private void CalculateStrength()
    {
        // An empty or null password gets its own neutral state instead of being scored as Very
        // Weak.
        if (string.IsNullOrEmpty(Password))
        {
            StrengthScore = 0;
            StrengthText = "No password";
            StrengthColorClass = "bg-secondary";
            StrengthPercentage = "0%";
            StrengthIcon = "bi-dash-circle";
            Suggestions.Clear();
            return;
        }

        int score = 0;
        Suggestions.Clear();

        // Length checks
        if (Password.Length >= 8)
        {
            score += 1;
        }
        else
        {
            Suggestions.Add("Use at least 8 characters");
        }

        // The else-if only suggests 12+ characters when the 8-character rule already passed, so a
        // short password gets one length hint, not two.
        if (Password.Length >= 12)
        {
            score += 1;
        }
        else if (Password.Length >= 8)
        {
            Suggestions.Add("Consider using 12+ characters for better security");
        }

        // Character variety
        if (Regex.IsMatch(Password, @"[a-z]"))
        {
            score += 1;
        }
        else
        {
            Suggestions.Add("Add lowercase letters");
        }

        if (Regex.IsMatch(Password, @"[A-Z]"))
        {
            score += 1;
        }
        else
        {
            Suggestions.Add("Add uppercase letters");
        }

        if (Regex.IsMatch(Password, @"\d"))
        {
            score += 1;
        }
        else
        {
            Suggestions.Add("Add numbers");
        }

        // Only the symbols in this set count; a character such as a hyphen, underscore or space
        // earns no point.
        if (Regex.IsMatch(Password, @"[!@#$%^&*(),.?""':;{}|<>]"))
        {
            score += 1;
        }
        else
        {
            Suggestions.Add("Add special characters (!@#$%^&*)");
        }

        // Cap score
        StrengthScore = Math.Min(score, 4);

        // Set display values based on score
        switch (StrengthScore)
        {
            // A score of 0 and of 1 both show as Very Weak at 25%, so the bar is never empty once
            // a password is typed.
            case 0:
            case 1:
                StrengthText = "Very Weak";
                StrengthColorClass = "bg-danger";
                StrengthPercentage = "25%";
                StrengthIcon = "bi-exclamation-triangle-fill text-danger";
                break;
            case 2:
                StrengthText = "Weak";
                StrengthColorClass = "bg-warning";
                StrengthPercentage = "50%";
                StrengthIcon = "bi-exclamation-circle-fill text-warning";
                break;
            case 3:
                StrengthText = "Good";
                StrengthColorClass = "bg-info";
                StrengthPercentage = "75%";
                StrengthIcon = "bi-check-circle-fill text-info";
                break;
            case 4:
                StrengthText = "Strong";
                StrengthColorClass = "bg-success";
                StrengthPercentage = "100%";
                StrengthIcon = "bi-shield-fill-check text-success";
                // At the top level any pending advice is dropped, so the hints left for "Passw0rd"
                // are not shown.
                Suggestions.Clear();
                break;
        }
    }
}
