namespace RenlaVia.Device
{
    /// <summary>
    /// Values count up from NONE = 0 in declaration order; inserting a member renumbers every later
    /// one, so add new members at the end.
    /// </summary>
    internal enum HidMessage
    {
        NONE, // HID 设备消息

        DONGLE_PLUG, // 接收器插入
        DONGLE_UNPLUG, // 接收器拔出

        DEV_CONNECT, // 已连接
        DEV_DISCONNECT, // 未连接
        DEV_FEATURE, // 特性
        DEV_FIRMWARE, // 固件版本
        DEV_HARDWARE, // 硬件版本
        DEV_IDINFO, // VID/PID
        DEV_DUALMODE_BLE, // 是否支持双模蓝牙
        DEV_MODEL, // 型号
        DEV_VENDER, // 厂商
        DEV_ADDRESS, // 蓝牙地址
        DEV_BOND, // 蓝牙绑定状态
        DEV_MEMS, // 设备/鼠标运动数据
        DEV_PLATFORM, 
        DEV_SCENEMAP, // 场景对应的按键表
        DEV_SPEED, // 传感器速度
        DEV_UPDATE, // 升级设备固件
        DEV_MICROPHONE, // 麦克风
        DEV_COUNTDOWN, // 避免冲突的倒计时
        DEV_ADAPT, // 适配器
        DEV_RESOLUTION, // 屏幕分辨率
        DEV_CALIBRATE, // 校准
        DEV_LASER, // 激光亮度
        DEV_QC, // 质量检测
        
        DEV_CDROM, // 光盘

        SCENE_MOVING,
        SCENE_OPEN,
        SCENE_CLOSE,
        SCENE_START,
        SCENE_CLEAR,
        SCENE_ZOOMIN,
        SCENE_ZOOMOUT,
        
        APP_OPEN,
        APP_CLOSE,
        APP_DRAW,
        APP_CLEAR,
        APP_RUBBER,
        APP_INK,
        APP_CLICK,

        KEY_MAP, // 配置按键表

        ALARM,

        /// <summary>
        /// Charge states; POWER_LEVEL and POWER_VOLTAGE below carry readings instead.
        /// </summary>
        POWER_NORMAL,
        POWER_LOW,
        POWER_CHARGING,
        POWER_FULL,

        POWER_LEVEL, // 电池几格电
        POWER_VOLTAGE, // 电池电压

        REMOTE_MODEL,
        REMOTE_ALIAS,

        DEVICE_REFRESH,
        DEVICE_CHANGE
    }
}
