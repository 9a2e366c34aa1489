/*
 * Shows the local player's hero recruitment status and roster counts, read from the empire's
 * DepartmentOfEducation each time SetTooltipContent runs. The recruitment line comes from a
 * localized template whose $Avail and $Turn placeholders are replaced. The hired, idle and injured
 * counts are written as plain numbers.
 */
using System;
using UnityEngine;

public class BannerAcademyTooltip : BannerGenericTooltip
{
    public AGEcontrol StatusTitle;
    public AGEcontrol RecruitementValue;
    public AGEcontrol HiredValue;
    public AGEcontrol IdleValue;
    public AGEcontrol InjuredValue;

    public override void InitTooltip(float fadeDuration)
    {
        base.InitTooltip(fadeDuration);
    }

    public override void RegisterClasses()
    {
        this.SupportedClasses.Add("BannerAcademy");
    }

    public override void SetTooltipContent(
            String tooltipClass, String content, System.Object clientData)
    {
        var localPlayer = _Services.GetService<ISessionService>().LocalPlayer;

        var turnRemaining = localPlayer.Empire.DepartmentOfEducation.NewHeroRemainingTurns;
        // Only a count above one picks the plural template; 1 or less uses the singular one. For
        // example, 3 remaining turns gives the plural text with $Turn replaced by "3".
        if (turnRemaining > 1)
            AGEcontrol.Localiser.LocalizeString("%ControlBannerAcademyNextHeroPlural", out RecruitementValue.Text);
        else
            AGEcontrol.Localiser.LocalizeString("%ControlBannerAcademyNextHeroSingle", out RecruitementValue.Text);
        
        // LocalizeString writes the raw template into Text through its out parameter, so the
        // placeholders are replaced on that text afterwards; $Avail becomes the number of heroes
        // available to recruit.
        this.RecruitementValue.Text = this.RecruitementValue.Text.Replace("$Avail", localPlayer.Empire.DepartmentOfEducation.HeroesToRecruit.Count.ToString());
        this.RecruitementValue.Text = this.RecruitementValue.Text.Replace("$Turn", turnRemaining.ToString());
        
        this.HiredValue.Text = localPlayer.Empire.DepartmentOfEducation.Heroes.Count.ToString();

        // Heroes in any status other than Idle or Injured count only toward Hired, so idle plus
        // injured can be less than the hired total.
        int idleCount = 0; int injuredCount = 0;
        for (int i = 0; i < localPlayer.Empire.DepartmentOfEducation.Heroes.Count; i++)
        {
            var h = localPlayer.Empire.DepartmentOfEducation.Heroes[i];
            if (h.HeroStatus == Hero.Status.Idle)
                idleCount++;
            else if (h.HeroStatus == Hero.Status.Injured)
                injuredCount++;
        }
        this.IdleValue.Text = idleCount.ToString();
        this.InjuredValue.Text = injuredCount.ToString();
    }
}
