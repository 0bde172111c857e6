using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CoolMuscle.Communication;
using CyreNia.Model;

namespace CyreNia.Services
{
    /// <summary>Keeps axes' motors following targets: a controller's stick, or positions given one by one.</summary>
    public interface IMotorFollowService
    {
        /// <summary>Raised when an axis starts or stops following.</summary>
        event EventHandler FollowingChanged;

        /// <summary>Starts the axes following, each with its own options; the problems, one a line, for those that could not.</summary>
        Task<IList<string>> StartAsync(List<Axis> axes, Func<Axis, FollowOptions> options);

        bool IsFollowing(Guid axisId);

        /// <summary>Sets where an axis goes, in its units.</summary>
        void Target(Guid axisId, double position);

        /// <summary>Where an axis is going, in its units; null when it is not following.</summary>
        double? TargetOf(Guid axisId);

        /// <summary>Stops every axis following.</summary>
        void Stop();

        /// <summary>Stops one axis following.</summary>
        void Stop(Guid axisId);
    }
}
