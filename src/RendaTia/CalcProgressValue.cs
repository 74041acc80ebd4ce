/*
 * Animates a progress bar in weighted steps. Start launches a 240 ms timer that grows an internal
 * 0 to 100 counter and reports, through CalcNotify, only the increase of the weighted value.
 * GetPercentDelta computes jumps for download and update steps from the same weight tables. USB
 * and BT modes use different cumulative tables, and GetWeight turns one step's share into a
 * fraction.
 */
using System.Timers;
using System.Windows.Forms;

namespace RendaTia
{
    class CalcProgressValue
    {
        public const int Calc_Step_Earse_BackUp_Section = 0;
        public const int Calc_Step_Earse_Main_Section = 1;

        /// <summary>
        /// Cumulative percentages: each entry is the bar position at the end of that step. BT mode
        /// uses only its first two entries as real steps.
        /// </summary>
        public int[] USBModeProgressWeight = { 25,50, 75,100};
        public int[] BTModeProgressWeight = { 50, 100, 0 ,0};

        public delegate void CalcNotifyDelegate(int notifyId, int value);
        private System.Timers.Timer animationTimer = new System.Timers.Timer();
        public CalcNotifyDelegate CalcNotify;

        private int progressValue;
        private int earseSectionProgressValue;

        private int notifyId;
        private bool isUsbModeWeight;

        public CalcProgressValue()
        {
            animationTimer.Interval = 240;
            // Runs on a thread-pool thread; ten ticks, about 2.4 s, bring the counter to 100 and
            // stop the timer. Example for USB step 0 with weight 0.25: tick 1 gives 2, tick 2
            // gives 5 (delta 3), and the last tick ends at 25.
            animationTimer.Elapsed += delegate(object o, ElapsedEventArgs arg)
            {
                earseSectionProgressValue = earseSectionProgressValue + 10;
                //计算当前进度条应该达到的值
                int finalValue = (int)(earseSectionProgressValue * GetWeight(notifyId));
                //加入限制，进度条不允许后退
                if(finalValue > progressValue)
                {
                    if (CalcNotify != null)
                    {
                        CalcNotify(notifyId, finalValue - progressValue);
                    }
                    progressValue = finalValue;
                }
               
                if(earseSectionProgressValue >= 100)
                {
                    Stop();
                    return;
                }
            };
        }

        public void Reset()
        {
            notifyId = 0;
            progressValue = 0;
            earseSectionProgressValue = 0;
        }

        public void Start(int _notifyId,bool _isUsbModeWeight)
        {
            Reset();
            notifyId = _notifyId;
            isUsbModeWeight = _isUsbModeWeight;
            animationTimer.Start();
        }

        /// <summary>
        /// notifyId is kept here; only Start or Reset replaces it.
        /// </summary>
        public void Stop()
        {
            progressValue = 0;
            earseSectionProgressValue = 0;
            animationTimer.Stop();
        }

        //每个通知之间，允许取最大进度
        public int GetMaxPercent(int id)
        {
            if(isUsbModeWeight)
            {
                if (id >= 0 && id < USBModeProgressWeight.Length)
                {
                    return USBModeProgressWeight[id];
                }
            }
            else
            {
                if (id >= 0 && id < BTModeProgressWeight.Length)
                {
                    return BTModeProgressWeight[id];
                }
            }
            
            return 0;
        }

        //每个通知之间 进度条所占的百分比系数
        public float GetWeight(int id)
        {
            float currentStepWeight = GetMaxPercent(0);
            if(id > 1)
            {
                currentStepWeight = GetMaxPercent(id) - GetMaxPercent(id - 1);
            }
          return  currentStepWeight/100;
        }

        /// <summary>
        /// Returns how far to advance from lastValue, never negative. Example, USB download with
        /// stepPercent 40: 25 + 0.25*40 = 35, so lastValue 30 gives 5. Once lastValue reaches the
        /// step's maximum, temp stays 0 and the delta is 0.
        /// </summary>
        public int GetPercentDelta(bool isDownloadFile, int lastValue,int stepPercent)
        {
            int percentDelta = 0;
            int temp = 0;
            if (isDownloadFile)
            {
                if (lastValue <  GetMaxPercent(1))
                {
                    temp = GetMaxPercent(0)  + (int)(GetWeight(1) * stepPercent);
                }
               
            }
            else
            {
                if (lastValue < GetMaxPercent(3))
                {
                    temp = GetMaxPercent(2) + (int)(GetWeight(3) * stepPercent);
                }
            }

            if (temp > lastValue)
            {
                percentDelta = temp - lastValue;
            }
            return percentDelta;
        }
    }
}
