/*
 * Base for the machine's joint controllers. Start takes the drive train from the container on the
 * same GameObject. Each Update runs the setup steps while _init is false, then recomputes RPMmod.
 * After that, if the controller is enabled, it drives the joints by speed when the engine runs and
 * holds them locked when it doesn't. Subclasses supply the setup, the speed law and the RPM
 * factor. The helpers here switch each joint between its speed and lock controllers.
 */
using agx;
using AGXUnity;
using UnityEngine;
using VehicleDynamics.ComponentBasedModel;

namespace VehicleDynamics.AGX
{
    /// <summary>
    /// Drives a machine's constraints: sets their references up on the first frame, then, while the
    /// controller is enabled, sets their speeds when the engine runs and locks them when it doesn't.
    /// </summary>
    public abstract class MachineryAGXController : MonoBehaviour
    {
        [SerializeField] protected bool isTestScene;
        [SerializeField] public bool controllerEnabled;
        /// <summary>
        /// The acceleration limit passed to CalculateSpeed for every prismatic speed command.
        /// </summary>
        [SerializeField] private float maxAcceleration = 1;

        /// <summary>
        /// While this is false, Update repeats the reference setup and reset before the frame's
        /// commands.
        /// </summary>
        protected bool _init;
        protected float RPMmod = 1;
        private WheelLoaderDriveTrain _driveTrain;

        /// <summary>
        /// This reads the drive train, so it needs InjectDependencies to have run first.
        /// </summary>
        protected bool engineOn => _driveTrain.IsEngineStarted();

        public virtual void InjectDependencies(IContainer container)
        {
            _driveTrain = container.Get<WheelLoaderDriveTrain>();
        }

        protected virtual void Start()
        {
            InjectDependencies(GetComponent<IContainer>());
        }

        protected virtual void Update()
        {
            // The setup runs before the controllerEnabled check, so the references exist even
            // while the cab holds the machine.
            if (!_init)
            {
                InitializeConstraintsReferences();
                ControllerConstraintsReset();
            }
            // RPMmod is refreshed each frame even when disabled, so it is current when control is
            // taken.
            CalculateRPMmod();
            if (!controllerEnabled)
                return;
            if (engineOn)
                SetConstraintsSpeed();
            else
                LockConstraints();
        }

        protected abstract void InitializeConstraintsReferences();
        protected abstract void ControllerConstraintsReset();
        protected abstract void SetConstraintsSpeed();
        protected abstract void LockConstraints();
        protected abstract void CalculateRPMmod();
        protected abstract float CalculateSpeed(float desiredSpeed, float currentSpeed, float maxAcceleration);

        protected float GetHingeDegrees(Constraint hinge)
        {
            // The constraint gives its angle in radians.
            return hinge.GetCurrentAngle() * Mathf.Rad2Deg;
        }

        protected TargetSpeedController GetTargetSpeedController(Constraint constraint)
        {
            return constraint.GetController<TargetSpeedController>();
        }

        protected LockController GetLockController(Constraint constraint)
        {
            return constraint.GetController<LockController>();
        }

        protected Prismatic InitializeNativePrismatic(Constraint constraint)
        {
            return new Prismatic(constraint);
        }

        protected void SetPrismaticSpeed(Prismatic prismatic, TargetSpeedController speedController, float value, float mod, float rpmMod)
        {
            speedController.Enable = true;
            // The desired speed is the command scaled by both factors. For example, value 0.5, mod
            // 2 and rpmMod 1 ask for 1 before CalculateSpeed limits it against the current speed.
            speedController.Speed = CalculateSpeed(value * mod * rpmMod, (float)prismatic.getCurrentSpeed(), maxAcceleration);
        }

        protected bool HasValue(float command)
        {
            // Any non-zero command counts, including a tiny one.
            return command != 0;
        }

        /// <summary>Holds the joint where it stands.</summary>
        protected void LockConstraint(Constraint constraint, TargetSpeedController speedController, LockController lockController)
        {
            if (!constraint) return;
            // Speed control is turned off first, then the lock holds the current position.
            speedController.Enable = false;
            lockController.Position = constraint.GetCurrentAngle();
            lockController.Enable = true;
        }

        protected void ResetConstraint(Constraint constraint, TargetSpeedController speedController, LockController lockController)
        {
            if (!constraint) return;
            // This undoes LockConstraint: the lock is released and the speed controller is left
            // enabled at zero.
            lockController.Enable = false;
            speedController.Enable = true;
            speedController.Speed = 0;
        }
    }
}
