/*
 * Drives a wheel loader's boom and bucket joints in an AGX physics scene and reads back their
 * angles, steering and loading state. Each frame Update waits until
 * InitializeConstraintsReferences has fetched the joints' speed, lock and range controllers. It
 * then narrows the bucket range to fit the current boom angle and advances any kickout run toward
 * a saved position. SetConstraintsSpeed turns the normalized boom and bucket commands into joint
 * speeds, or locks a joint when there is no command or the boom is at a limit. The _boomActive and
 * _bucketActive flags are shared by the move and lock paths so that a joint is locked only once
 * after it has moved. Floating mode switches off all boom control.
 */
using System;
using System.Runtime.CompilerServices;
using VehicleDynamics.ComponentBasedModel;
using agx;
using AGXUnity;
using UnityEngine;
using Plane = UnityEngine.Plane;

namespace VehicleDynamics.AGX
{
    /// <summary>
    /// Wheel loader controller that adds boom, bucket, kickout, floating and steering handling to
    /// the shared machinery controller.
    /// </summary>
    public class WheelLoaderController : MachineryAGXController, IWheelLoaderAGX, IBucket
    {
        //debug
        [SerializeField][Range(-1,1)]
        private float _boom;
        /// <summary>
        /// Debug slider, read by Update only in a test scene while controllerEnabled is false, and
        /// passed to SetBucket every frame.
        /// </summary>
        [SerializeField][Range(-1,1)]
        private float _bucket;
        [SerializeField][Range(-1,1)]
        private float _drive;
        [SerializeField][Range(-1,1)]
        private float _steer;
        
        /// <summary>
        /// Passed with RPMmod to SetPrismaticSpeed on every boom move; bucketMod is used the same
        /// way for the bucket.
        /// </summary>
        [SerializeField] private float boomMod = 0.8f;
        [SerializeField] private float bucketMod = 0.8f;
        [SerializeField] private float driveMod = 0.8f;
        [SerializeField][Range(0,3)] private float steerMod = 0.8f;
        
        /// <summary>
        /// Boom joint; its controllers and native prismatic are fetched in
        /// InitializeConstraintsReferences, and kickout positions and range checks read its current
        /// angle.
        /// </summary>
        [SerializeField] private Constraint BoomPrismatic;
        [SerializeField] private Constraint BucketPrismatic;
        /// <summary>
        /// Source of BoomValue; the reading is in degrees with its sign flipped.
        /// </summary>
        [SerializeField] private Constraint _boomHinge;
        [SerializeField] private Constraint _bucketHinge;
        [Header("Floating")]
        private float kickoutBoomSpeed = 0.35f;
        /// <summary>
        /// Normalized command used while a kickout runs, multiplied by the direction, so 0.35
        /// raises and -0.35 lowers.
        /// </summary>
        private float kickoutBucketSpeed = 0.35f;
        
        /// <summary>
        /// Degree thresholds compared against BucketValue and BoomValue by IsUnloading and
        /// IsUnloadingPosition.
        /// </summary>
        [SerializeField] public float MinThresholdInLoadingForBucket = -65;
        [SerializeField] private float MinThresholdUnloadingPositionForBucket = -50;
        [SerializeField] private float MinThresholdUnloadingPositionForBoom = 75;
        
        
        private RangeController _boomRangeController;
        private TargetSpeedController _boomSpeedController;
        private TargetSpeedController _bucketSpeedController;
        private TargetSpeedController _steerSpeedController;
        private RangeController _bucketRangeController;

        private LockController _bucketLockController;
        private LockController _boomLockController;
        
        private Prismatic _boomNativePrismatic;
        private Prismatic _bucketNativePrismatic;
        

        /// <summary>
        /// Set true in Start; while false, SetBoomSpeed and SetBucketSpeed lock both joints instead
        /// of moving them.
        /// </summary>
        public bool ModeEnabled { get; set; }
        public float NormalizedBoomSpeedCmd { get; set; }
        public float NormalizedBucketSpeedCmd { get; set; }

        private WheelLoaderDriveTrain _wheelLoaderDriveTrain;
        /// <summary>
        /// Set by SetBoom and cleared by LockBoom, so a stopped boom is locked once and not again
        /// every frame.
        /// </summary>
        private bool _boomActive;
        private bool _bucketActive;

        private IHydraulicLock _hydraulicLock;

        [SerializeField] private float rangeTest;
        /// <summary>
        /// Evaluated at BoomValue every frame to give the bucket range minimum; bucketMaxRangeCurve
        /// gives the maximum.
        /// </summary>
        [SerializeField] private AnimationCurve bucketMinRangeCurve;
        [SerializeField] private AnimationCurve bucketMaxRangeCurve;

        [SerializeField] private AnimationCurve bucketMinValueCurve;
        [SerializeField] private AnimationCurve bucketMaxValueCurve;

        [SerializeField] private float _boomMinValue;
        [SerializeField] private float _boomMaxValue;

        private SteerSingleHingeAGX _singleHingeSteer;
        /// <summary>
        /// When set, the reported steer is mirrored as 1 minus the hinge value, so 0.25 reads as
        /// 0.75.
        /// </summary>
        [SerializeField] private bool is982;

        public bool IsBoomActive => _boomActive;
        public bool IsBucketActive => _bucketActive;

        public bool FloatingMode { get; set; }

        public bool InputsBlocked { get; set; }

        /// <summary>
        /// Negated hinge degrees, so a hinge at 30 reads -30; 0 when no boom joint is assigned.
        /// </summary>
        public float BoomValue
        {
            get
            {
                if(BoomPrismatic != null)
                    return -GetHingeDegrees(_boomHinge);
                return 0;
            }
        }
        
        public float BucketValue
        {
            get
            {
                if(BucketPrismatic != null)
                    return -GetHingeDegrees(_bucketHinge);
                return 0;
            }
        }
        
        /// <summary>
        /// Both services come from the container; SetSteer, GetNormalizedCurrentSteer and
        /// IsHydraulicLocked fail without them.
        /// </summary>
        public override void InjectDependencies(IContainer container)
        {
            base.InjectDependencies(container);
            _hydraulicLock = container.Get<IHydraulicLock>();
            _singleHingeSteer = container.Get<SteerSingleHingeAGX>();
        }

        protected override void Start()
        {
            base.Start();
            ModeEnabled = true;
        }
        
        /// <summary>
        /// The _init guard keeps the range and kickout steps from touching controllers before they
        /// are fetched. The bucket range is set before the kickout step, so kickout moves work
        /// within limits taken from the current boom angle.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (_init == false) return;
            SetBucketRange();
            UpdateKickout();
            
            if (isTestScene)
            {
                if (!controllerEnabled)
                {
                    if (BoomPrismatic)
                    {
                        SetBoom(_boom);
                    }
                    if (BucketPrismatic)
                    {
                        SetBucket(_bucket);
                    }
                }
            }
        }

        public bool IsHydraulicLocked()
        {
            return _hydraulicLock.IsLocked;
        }

        /// <summary>
        /// The sign is flipped, so a positive value gives a negative NormalizedSteer.
        /// </summary>
        public void SetSteer(float value)
        {
            _singleHingeSteer.NormalizedSteer = -value;
        }

        /// <summary>
        /// The lock is released first, so the speed command can move the joint, and the flag is set
        /// so a later LockBoom holds it again.
        /// </summary>
        public void SetBoom(float value)
        {
            _boomLockController.Enable = false;
            SetPrismaticSpeed(_boomNativePrismatic, _boomSpeedController, value,boomMod,RPMmod);
            _boomActive = true;
        }
        
        public void SetBucket(float value)
        {
            _bucketLockController.Enable = false;
            SetPrismaticSpeed(_bucketNativePrismatic, _bucketSpeedController, value,bucketMod,RPMmod);
            _bucketActive = true;
        }
        

        /// <summary>
        /// Each joint is optional and left without controllers when unassigned, but _init is set in
        /// any case.
        /// </summary>
        protected override void InitializeConstraintsReferences()
        {
            if (BoomPrismatic)
            {
                _boomSpeedController = GetTargetSpeedController(BoomPrismatic);
                _boomLockController = GetLockController(BoomPrismatic);
                _boomNativePrismatic = InitializeNativePrismatic(BoomPrismatic);
                _boomRangeController = BoomPrismatic.GetController<RangeController>();
            }
            if(BucketPrismatic)
            {
                _bucketSpeedController = GetTargetSpeedController(BucketPrismatic);
                _bucketLockController = GetLockController(BucketPrismatic);
                _bucketNativePrismatic = InitializeNativePrismatic(BucketPrismatic);
                _bucketRangeController = BucketPrismatic.GetController<RangeController>();
            }
            _init = true;
        }
        
        
        protected override void LockConstraints()
        {
            LockBoom();
            LockBucket();
        }
        
        /// <summary>
        /// While hydraulically locked, neither joint is touched, so each keeps its last speed or
        /// lock.
        /// </summary>
        protected override void SetConstraintsSpeed()
        {
            if(IsHydraulicLocked()) return;
            SetBoomSpeed();
            SetBucketSpeed();
        }

        protected override void ControllerConstraintsReset()
        {
            ResetConstraint(BoomPrismatic,_boomSpeedController,_boomLockController);
            ResetConstraint(BucketPrismatic,_bucketSpeedController,_bucketLockController);
        }
        
        /// <summary>
        /// The boom locks when it is at or past its range maximum with a raising command, or at or
        /// below its minimum with a lowering one. For example, with max 40, angle 41 and command
        /// 0.5, it locks. The bucket path has no such check.
        /// </summary>
        private void SetBoomSpeed()
        {
            if(ModeEnabled && engineOn && HasValue(NormalizedBoomSpeedCmd))
            {
                if(IsConstraintOnMaxRange(BoomPrismatic,NormalizedBoomSpeedCmd,_boomRangeController) || IsConstraintOnMinRange(BoomPrismatic,NormalizedBoomSpeedCmd,_boomRangeController))
                    LockBoom();
                else
                    SetBoom(NormalizedBoomSpeedCmd);
            }
            else LockBoom();
        }

        private void SetBucketSpeed()
        {
            if(ModeEnabled && engineOn && HasValue(NormalizedBucketSpeedCmd))
            {
                SetBucket(NormalizedBucketSpeedCmd);
            }
            else LockBucket();
        }
        
        /// <summary>
        /// Returns early unless the boom was moving, so repeated calls each frame apply the lock
        /// only once.
        /// </summary>
        private void LockBoom()
        {
            if(_boomActive == false) return;
            if(_boomLockController.enabled == false)
                _boomLockController.enabled = true;
            LockConstraint(BoomPrismatic,_boomSpeedController,_boomLockController);
            _boomActive = false;
        }
        
        private void LockBucket()
        {
            if(_bucketActive == false) return;
            if(_bucketLockController.enabled == false)
                _bucketLockController.enabled = true;
            LockConstraint(BucketPrismatic,_bucketSpeedController,_bucketLockController);
            _bucketActive = false;
        }
        
        public bool KickoutBoomButtonActive { get; private set; }
        public bool KickoutBucketButtonActive { get; private set; }
        /// <summary>
        /// Boom angle stored by SaveKickoutBoomPos; it is the target of a boom kickout run.
        /// </summary>
        private float _kickoutBoomPos;
        private float _kickoutBucketPos;
        // 1 while a kickout raises the joint to its kept position, -1 while it lowers it, 0 otherwise.
        private float _kickoutBoomDirection;
        private float _kickoutBucketDirection;

        public void SetKickoutBoomButtonActive(bool value)
        {
            KickoutBoomButtonActive = value;
        }

        public void SetKickoutBucketButtonActive(bool value)
        {
            KickoutBucketButtonActive = value;
        }

        public void SaveKickoutBoomPos()
        {
            _kickoutBoomPos = BoomPrismatic.GetCurrentAngle();
        }

        public void SaveKickoutBucketPos()
        {
            _kickoutBucketPos = BucketPrismatic.GetCurrentAngle();
        }

        /// <summary>
        /// With the kickout button active, this starts raising the boom toward the saved angle. The
        /// direction is 0 if the boom is already there or above it. Without the button, it turns
        /// floating mode on. The bucket variant has no floating branch.
        /// </summary>
        public void ActivateKickoutBoomTopOrFloatingMode()
        {
            if (KickoutBoomButtonActive)
                _kickoutBoomDirection = KickoutDirection(BoomPrismatic, _kickoutBoomPos, 1);
            else
                FloatingModeEnabled(true);
        }

        public void ActivateKickoutBoomBottomMode()
        {
            if (KickoutBoomButtonActive)
                _kickoutBoomDirection = KickoutDirection(BoomPrismatic, _kickoutBoomPos, -1);
        }

        public void ActivateKickoutBucketTopOrFloatingMode()
        {
            if (KickoutBucketButtonActive)
                _kickoutBucketDirection = KickoutDirection(BucketPrismatic, _kickoutBucketPos, 1);
        }

        public void ActivateKickoutBucketBottomMode()
        {
            if (KickoutBucketButtonActive)
                _kickoutBucketDirection = KickoutDirection(BucketPrismatic, _kickoutBucketPos, -1);
        }

        /// <summary>
        /// The direction towards the kept position, or 0 when the joint already stands there or past it.
        /// </summary>
        private float KickoutDirection(Constraint prismatic, float keptPosition, float direction)
        {
            // Kept 40, current 30: direction 1 gives 10 > 0, so 1, and direction -1 gives -10, so
            // 0. Kept 20, current 30, direction -1 gives 10 > 0, so -1.
            return (keptPosition - prismatic.GetCurrentAngle()) * direction > 0 ? direction : 0;
        }

        /// <summary>
        /// The direction is checked again every frame. When the joint reaches or passes the saved
        /// angle, the direction becomes 0 and the joint is locked. After that the block stops
        /// running until a new kickout starts.
        /// </summary>
        private void UpdateKickout()
        {
            if (_kickoutBoomDirection != 0)
            {
                _kickoutBoomDirection = KickoutDirection(BoomPrismatic, _kickoutBoomPos, _kickoutBoomDirection);
                if (_kickoutBoomDirection == 0)
                    LockBoom();
                else
                    SetBoom(_kickoutBoomDirection * kickoutBoomSpeed);
            }
            if (_kickoutBucketDirection != 0)
            {
                _kickoutBucketDirection = KickoutDirection(BucketPrismatic, _kickoutBucketPos, _kickoutBucketDirection);
                if (_kickoutBucketDirection == 0)
                    LockBucket();
                else
                    SetBucket(_kickoutBucketDirection * kickoutBucketSpeed);
            }
        }

        public bool IsFloatingModeEnabled()
        {
            return FloatingMode;
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Enabling zeroes the speed and disables the
        /// range, speed and lock controllers, leaving the boom without motor, lock or range
        /// control. Disabling restores range and speed control at speed 0 but leaves the lock off.
        /// </summary>
        public void FloatingModeEnabled(bool value)
        {
            if(FloatingMode==value)
                return;
            
            FloatingMode = value;
            
            if (FloatingMode)
                BoomPrismaticForceDisable();
            else
                BoomPrismaticForceEnable();
        }
        
        // controle flutuante
        private void BoomPrismaticForceEnable()
        {
            _boomRangeController.Enable = true;
            _boomSpeedController.Enable = true;
            _boomSpeedController.Speed = 0;
        }
        
        private void BoomPrismaticForceDisable()
        {
            _boomSpeedController.Speed = 0;
            _boomRangeController.Enable = false;
            _boomSpeedController.Enable = false;
            _boomLockController.Enable = false;
            if (_boomLockController.enabled)
                _boomLockController.enabled = false;
        }

        public float GetNormalizedCurrentSteer()
        {
            if (is982)
                return 1 - _singleHingeSteer.GetNormalizedCurrentSteer();
            else
                return _singleHingeSteer.GetNormalizedCurrentSteer();
        }

        /// <summary>
        /// With default thresholds, bucket -40 and boom 80 is an unloading position; bucket -70 and
        /// boom 80 counts as unloading.
        /// </summary>
        public bool IsUnloadingPosition => BucketValue > MinThresholdUnloadingPositionForBucket && BoomValue > MinThresholdUnloadingPositionForBoom;

        public bool IsUnloading => BucketValue < MinThresholdInLoadingForBucket && BoomValue > MinThresholdUnloadingPositionForBoom;
        
        /// <summary>
        /// Needs an assigned bucket joint, since it writes to the bucket range controller every
        /// frame.
        /// </summary>
        public void SetBucketRange()
        { 
            float minAngle = bucketMinRangeCurve.Evaluate(BoomValue);
            float maxAngle = bucketMaxRangeCurve.Evaluate(BoomValue);
            
            _bucketRangeController.Range = new RangeReal(minAngle,maxAngle);
        }

        /// <summary>
        /// Empty, so RPMmod keeps whatever value it already holds.
        /// </summary>
        protected override void CalculateRPMmod()
        {
        }

        /// <summary>
        /// Returns the desired speed at once; currentSpeed and maxAcceleration are ignored, so
        /// commands take effect without a ramp.
        /// </summary>
        protected override float CalculateSpeed(float desiredSpeed, float currentSpeed, float maxAcceleration)
        {
            return desiredSpeed;
        }

        public bool IsBoomInRange()
        {
            return IsConstraintInRange(BoomPrismatic,_boomRangeController);
        }

        public bool IsBucketInRange()
        {
            return IsConstraintInRange(BucketPrismatic,_bucketRangeController);
        }

        /// <summary>
        /// Bounds are exclusive, so an angle exactly at Min or Max counts as out of range.
        /// </summary>
        private bool IsConstraintInRange(Constraint constraint, RangeController rangeController)
        {
            if (constraint.GetCurrentAngle() < rangeController.Range.Max &&
                constraint.GetCurrentAngle() > rangeController.Range.Min)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Reaching the maximum exactly counts, but only while the input pushes further up; a
        /// lowering command is never blocked here.
        /// </summary>
        private bool IsConstraintOnMaxRange(Constraint constraint, float input, RangeController rangeController)
        {
            if (rangeController.Range.Max <= constraint.GetCurrentAngle() && input > 0)
                return true;
            else
                return false;
        }
        
        private bool IsConstraintOnMinRange(Constraint constraint, float input, RangeController rangeController)
        {
            if (rangeController.Range.Min >= constraint.GetCurrentAngle() && input < 0)
                return true;
            else
                return false;
        }
    }
}
