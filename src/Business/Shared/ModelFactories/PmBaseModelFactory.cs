/*
 * Derives a date-based status label for a project-management view model from an entity's due date,
 * finish date and status.
 */
namespace GALREVAN.ProjectManagement.Business.Shared.ModelFactories
{
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;
    using System;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Configuration;
    using GALREVAN.ProjectManagement.Entities.Enums;

    public class PmBaseModelFactory
    {
        /// <summary>
        /// Counts whole days by date only, against the local date today; with no ToDate, nothing is
        /// set. A Done item that has a FinishDate is FinishOnTime if it finished on or before
        /// ToDate, and DoneOverdue if after. Every other item takes its label from the days left.
        /// If ToDate was yesterday, dayNumber is -1, which gives OverdueToStart. If ToDate is two
        /// days ahead, dayNumber is 2, which gives SoonOverdueToStart. At four or more days ahead,
        /// StatusByDate keeps its previous value.
        /// </summary>
        protected virtual void VerifyStatusByDate(PmBaseEntity entity, PmBaseViewModel viewModel)
        {
            if (entity.ToDate != null)
            {
                var dayNumber = (entity.ToDate.Value.Date - DateTime.Now.Date).Days;
                if (entity.FinishDate != null && entity.StatusObj == PmStatusEnums.Done)
                {
                    if ((entity.ToDate.Value.Date - entity.FinishDate.Value.Date).Days >= 0)
                    {
                        viewModel.StatusByDate = PmStatusByDateEnums.FinishOnTime; // trả đúng tiến độ
                    } 
                    else
                    {
                        viewModel.StatusByDate = PmStatusByDateEnums.DoneOverdue; // trả tre tiến độ
                    }
                } 
                else
                {
                    if (dayNumber <= -1)
                    {
                        viewModel.StatusByDate = PmStatusByDateEnums.OverdueToStart; // qua ngay bat dau
                    }
                    else if ((dayNumber <= 3 && dayNumber > -1))
                    {
                        viewModel.StatusByDate = PmStatusByDateEnums.SoonOverdueToStart; // sap qua ngay bat dau
                    }
                }
            }
        }
    }
}
