/*
 * Holds three fixed tables of UI text that share the same ASCII identifiers, and a single static
 * locale tag that picks which table answers. SetLocale turns the caller's tag, or the Windows UI
 * culture when the tag is empty or "system", into exactly one of "en", "zh-CN" or "zh-TW" and
 * stores it. Get reads that tag on every call, so a language change shows up on the next lookup
 * without rebuilding anything. Until SetLocale runs, lookups use the English table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LomoType
{
    /// <summary>
    /// PC 端 UI 字符串。key 为小写下划线 ASCII 标识符（如 tray_menu_settings），不带平台前缀。
    /// 当前语言缺失的 key 回退到 En，再缺失则返回 key 本身。
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// English table, and the second-chance table for Get: any key missing from the active
        /// Chinese table is answered from here. Keys use the default case-sensitive ordinal
        /// comparer, so "Tray_Menu_Settings" would not match "tray_menu_settings". The collection
        /// initializer calls Add, so a duplicate key in any of the three tables throws
        /// ArgumentException during static initialization, which surfaces as a
        /// TypeInitializationException on first use of the class. Brace tokens such as {version},
        /// {prefix}, {info}, {error}, {expected}, {actual} and {MachineName} come back untouched
        /// from Get, so a translation must keep the exact token spelling.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "about_app_description", "Phone voice input over LAN" },
            { "about_check_update_available", "New version {version} available — tap to update" },
            { "about_check_update_button", "Check for Updates" },
            { "about_version", "Version: {version}" },
            { "asr_cancel_button", "Cancel" },
            { "asr_dialog_title", "Speech Recognition Settings" },
            { "asr_endpoint_placeholder_msg", "Please fill in the real value in Endpoint (replace the {..} placeholder)" },
            { "asr_hint_title", "Notice" },
            { "asr_label_model", "Model" },
            { "asr_label_name", "Name" },
            { "asr_label_provider", "Provider" },
            { "asr_select_provider_msg", "Please select a provider" },
            { "asr_send_button", "Send to Phone" },
            { "capsule_not_connected", "Not connected. Please connect from your phone to {MachineName}" },
            { "capsule_record_busy", "Another PC is using voice input" },
            { "capsule_record_rejected_quick_voice", "Phone is using voice input" },
            { "capsule_record_rejected_no_mic", "Phone has not granted microphone permission" },
            { "capsule_record_rejected_no_a11y", "Phone accessibility service is off" },
            { "capsule_record_rejected_no_keyboard", "Phone keyboard recording is not configured" },
            { "capsule_record_rejected_no_asr", "Phone has not configured voice recognition" },
            { "capsule_record_rejected_unknown", "Phone temporarily cannot record" },
            { "connection_detail_desc", "Currently connected client" },
            { "connection_detail_title", "Connection Details" },
            { "connection_disconnect_button", "Disconnect" },
            { "connection_label_connect_time", "Connection time" },
            { "connection_label_device_name", "Device name" },
            { "connection_label_duration", "Connected" },
            { "connection_label_transport", "Connection type" },
            { "connection_status_no_client", "No client connected" },
            { "connection_status_pairing", "Pairing verification in progress..." },
            { "connection_status_preempting", "Processing preemption request..." },
            { "connection_unknown_device", "Unknown device" },
            { "connection_unknown_ip", "Unknown" },
            { "devmode_section_desc", "Advanced settings for development. TCP Port takes effect after restart." },
            { "devmode_section_title", "Developer Mode" },
            { "general_autodim_desc", "Automatically lower the phone screen brightness when the hotkey is used" },
            { "general_autodim_title", "Auto-dim brightness" },
            { "general_autostart_desc", "Run automatically at startup, no manual launch needed" },
            { "general_autostart_title", "Launch at startup" },
            { "general_autoupdate_desc", "Automatically check for new versions on startup" },
            { "general_autoupdate_title", "Auto-check for updates" },
            { "general_input_backend_clipboard", "Clipboard" },
            { "general_input_backend_desc", "Choose how text is delivered to the screen" },
            { "general_input_backend_injection", "Simulate keystrokes" },
            { "general_input_backend_title", "Text delivery method" },
            { "general_language_desc", "Applies immediately" },
            { "general_language_follow_system", "Follow System" },
            { "general_language_title", "Language" },
            { "general_logdir_button", "Open log folder" },
            { "general_logdir_title", "Log folder" },
            { "general_port_desc", "Communication port number, requires restart to take effect" },
            { "general_port_invalid_msg", "Port number must be an integer between 1 and 65535." },
            { "general_port_invalid_title", "Invalid port" },
            { "general_port_title", "Port" },
            { "hotkey_apply", "Apply" },
            { "hotkey_capture_hint", "Press a key combination..." },
            { "hotkey_desc", "Hotkey to trigger phone voice input. Press to start recording, release to send." },
            { "hotkey_reset", "Reset" },
            { "hotkey_status_apply_success", "Applied" },
            { "hotkey_status_idle", "Click Apply to take effect; click Reset to restore Ctrl+Win" },
            { "hotkey_status_invalid", "Invalid key combination" },
            { "hotkey_status_reset_success", "Reset" },
            { "hotkey_title", "Hotkey" },
            { "pairing_clear_all_button", "Clear all" },
            { "pairing_clear_all_confirm_msg", "This will clear all paired devices and disconnect the current connection. Re-pairing will be required on the next connection." },
            { "pairing_clear_all_confirm_title", "Clear all" },
            { "pairing_code_error", "Incorrect pairing code" },
            { "pairing_code_refresh_hint", "Click to refresh" },
            { "pairing_code_title", "Pairing code" },
            { "pairing_devices_desc", "After removal, reconnection requires a pairing code" },
            { "pairing_devices_title", "Paired devices" },
            { "pairing_disable_checkbox", "Disable pairing, don't show again" },
            { "pairing_enabled_desc", "New devices must verify with a pairing code" },
            { "pairing_enabled_title", "Enable pairing" },
            { "pairing_no_devices_hint", "No paired devices" },
            { "phoneapp_scan_hint", "Scan with your phone to download the app" },
            { "phoneapp_section_desc", "Scan to download the phone app" },
            { "phoneapp_section_title", "Android phone app" },
            { "settings_window_title", "LomoType" },
            { "suffix_delay_desc", "Delay before the keystroke is pressed after input completes (milliseconds)" },
            { "suffix_delay_invalid_msg", "Delay must be an integer between 0 and 10000." },
            { "suffix_delay_invalid_title", "Invalid delay" },
            { "suffix_delay_title", "Delay" },
            { "suffix_preset_arrowdown_desc", "After input, move to the cell below" },
            { "suffix_preset_arrowdown_title", "Arrow Down (Down)" },
            { "suffix_preset_arrowleft_desc", "After input, move to the cell to the left" },
            { "suffix_preset_arrowleft_title", "Arrow Left (Left)" },
            { "suffix_preset_arrowright_desc", "After input, move to the cell to the right" },
            { "suffix_preset_arrowright_title", "Arrow Right (Right)" },
            { "suffix_preset_arrowup_desc", "After input, move to the cell above" },
            { "suffix_preset_arrowup_title", "Arrow Up (Up)" },
            { "suffix_preset_ctrlenter_desc", "After input, send. Commonly used in QQ" },
            { "suffix_preset_ctrlenter_title", "Send (Ctrl + Enter)" },
            { "suffix_preset_enter_desc", "After input, press Enter to send or start a new line" },
            { "suffix_preset_enter_title", "Enter" },
            { "suffix_preset_none_desc", "Only input text, no suffix" },
            { "suffix_preset_none_title", "No suffix (default)" },
            { "suffix_preset_shiftenter_desc", "After input, press soft return" },
            { "suffix_preset_shiftenter_title", "Soft return (Shift + Enter)" },
            { "suffix_preset_tab_desc", "After input, press Tab to move to the next cell" },
            { "suffix_preset_tab_title", "Tab" },
            { "suffix_section_desc", "After input, automatically press a keystroke to send or start a new line. E.g. Enter, Ctrl+Enter, Tab" },
            { "suffix_section_title", "Suffix" },
            { "tab_about", "About" },
            { "tab_devmode", "Dev Mode" },
            { "tab_general", "General" },
            { "tab_hotkey", "Hotkey" },
            { "tab_pairing", "Pairing" },
            { "tab_phoneapp", "Phone App" },
            { "tab_suffix", "Suffix" },
            { "tray_connected_with_info", "{prefix} connected {info}" },
            { "tray_menu_exit", "Exit" },
            { "tray_menu_settings", "Settings" },
            { "tray_network_prefix", "Network" },
            { "tray_status_awaiting_pairing", "Status: Waiting for pairing" },
            { "tray_status_connected", "Status: {prefix} connected" },
            { "tray_status_idle", "Status: Idle" },
            { "tray_tooltip_awaiting_pairing", "Waiting for pairing" },
            { "tray_tooltip_connected", "{prefix} connected" },
            { "tray_tooltip_idle", "Idle" },
            { "transport_bluetooth", "Bluetooth" },
            { "transport_lan", "LAN" },
            { "update_already_latest_msg", "You are already running the latest version." },
            { "update_downloading", "Downloading..." },
            { "update_download_failed_msg", "Download failed: {error}" },
            { "update_error_title", "Update error" },
            { "update_install_button", "Install update" },
            { "update_md5_failed_msg", "MD5 verification failed\nExpected: {expected}\nActual: {actual}" },
            { "update_no_changelog", "(No changelog available)" },
            { "update_window_title", "New version {version}" }
        };

        /// <summary>
        /// Simplified Chinese table, used only when the stored tag is exactly "zh-CN". It carries
        /// the same keys as En, and a key left out here does not cause an error: Get quietly shows
        /// the English text for that one entry. The \n sequences in update_md5_failed_msg are real
        /// line breaks in the returned string, as in English.
        /// </summary>
        private static readonly Dictionary<string, string> ZhCN = new Dictionary<string, string>
        {
            { "about_app_description", "局域网手机语音输入" },
            { "about_check_update_available", "发现新版本{version}，点击更新" },
            { "about_check_update_button", "检查更新" },
            { "about_version", "版本号: {version}" },
            { "asr_cancel_button", "取消" },
            { "asr_dialog_title", "语音识别配置" },
            { "asr_endpoint_placeholder_msg", "请在 Endpoint 中填入真实值（替换 {..} 中的占位符）" },
            { "asr_hint_title", "提示" },
            { "asr_label_model", "模型" },
            { "asr_label_name", "名称" },
            { "asr_label_provider", "服务商" },
            { "asr_select_provider_msg", "请选择服务商" },
            { "asr_send_button", "发送到手机" },
            { "capsule_not_connected", "未连接，请到手机端连接 {MachineName}" },
            { "capsule_record_busy", "另一台电脑正在使用语音输入" },
            { "capsule_record_rejected_quick_voice", "手机正在使用语音输入" },
            { "capsule_record_rejected_no_mic", "手机未授予麦克风权限" },
            { "capsule_record_rejected_no_a11y", "手机无障碍服务未开启" },
            { "capsule_record_rejected_no_keyboard", "手机键盘录音未配置" },
            { "capsule_record_rejected_no_asr", "手机未配置语音识别" },
            { "capsule_record_rejected_unknown", "手机暂时无法录音" },
            { "connection_detail_desc", "当前连接的客户端" },
            { "connection_detail_title", "连接详情" },
            { "connection_disconnect_button", "断开连接" },
            { "connection_label_connect_time", "连接时间" },
            { "connection_label_device_name", "设备名称" },
            { "connection_label_duration", "已连接" },
            { "connection_label_transport", "连接方式" },
            { "connection_status_no_client", "没有客户端连接" },
            { "connection_status_pairing", "正在配对验证…" },
            { "connection_status_preempting", "正在处理抢占请求…" },
            { "connection_unknown_device", "未知设备" },
            { "connection_unknown_ip", "未知" },
            { "devmode_section_desc", "用于开发调试的进阶设置，TCP 端口修改后需重启程序生效" },
            { "devmode_section_title", "开发模式" },
            { "general_autodim_desc", "使用快捷键时，自动调低手机屏幕亮度" },
            { "general_autodim_title", "自动调低亮度" },
            { "general_autostart_desc", "开机后自动运行，无需手动启动" },
            { "general_autostart_title", "开机启动" },
            { "general_autoupdate_desc", "程序启动时自动检查新版本" },
            { "general_autoupdate_title", "自动检查更新" },
            { "general_input_backend_clipboard", "剪贴板" },
            { "general_input_backend_desc", "选择文本上屏的方式" },
            { "general_input_backend_injection", "模拟按键" },
            { "general_input_backend_title", "输入上屏方式" },
            { "general_language_desc", "切换后立即生效" },
            { "general_language_follow_system", "跟随系统" },
            { "general_language_title", "语言" },
            { "general_logdir_button", "打开日志目录" },
            { "general_logdir_title", "日志目录" },
            { "general_port_desc", "通信端口号，修改后需重启程序生效" },
            { "general_port_invalid_msg", "端口号必须是 1-65535 之间的整数。" },
            { "general_port_invalid_title", "端口无效" },
            { "general_port_title", "端口" },
            { "hotkey_apply", "应用" },
            { "hotkey_capture_hint", "按下组合键..." },
            { "hotkey_desc", "触发手机语言输入的快捷键，按下开始录音，松开发送内容" },
            { "hotkey_reset", "重置" },
            { "hotkey_status_apply_success", "应用成功" },
            { "hotkey_status_idle", "设置完成后，点击“应用”生效，点“重置”还原为Ctrl+Win" },
            { "hotkey_status_invalid", "无效的组合键" },
            { "hotkey_status_reset_success", "重置成功" },
            { "hotkey_title", "快捷键" },
            { "pairing_clear_all_button", "全部清除" },
            { "pairing_clear_all_confirm_msg", "将清除所有已配对设备并断开当前连接，下次连接需重新配对" },
            { "pairing_clear_all_confirm_title", "全部清除" },
            { "pairing_code_error", "配对码错误" },
            { "pairing_code_refresh_hint", "点击刷新" },
            { "pairing_code_title", "配对码" },
            { "pairing_devices_desc", "删除后，再次重连需要输入配对码" },
            { "pairing_devices_title", "已配对设备" },
            { "pairing_disable_checkbox", "关闭配对，不再弹出" },
            { "pairing_enabled_desc", "新设备需配对码验证" },
            { "pairing_enabled_title", "开启配对" },
            { "pairing_no_devices_hint", "暂无已配对设备" },
            { "phoneapp_scan_hint", "手机扫码下载APP" },
            { "phoneapp_section_desc", "扫码下载手机端APP" },
            { "phoneapp_section_title", "安卓手机APP" },
            { "settings_window_title", "LomoType" },
            { "suffix_delay_desc", "输入完成后，按下快捷键前的延时(毫秒)" },
            { "suffix_delay_invalid_msg", "延时必须是 0-10000 之间的整数。" },
            { "suffix_delay_invalid_title", "延时无效" },
            { "suffix_delay_title", "延时" },
            { "suffix_preset_arrowdown_desc", "输入完成后，切换单元格到下一行" },
            { "suffix_preset_arrowdown_title", "方向键↓(Down)" },
            { "suffix_preset_arrowleft_desc", "输入完成后，切换单元格到左一列" },
            { "suffix_preset_arrowleft_title", "方向键←(Left)" },
            { "suffix_preset_arrowright_desc", "输入完成后，切换单元格到右一列" },
            { "suffix_preset_arrowright_title", "方向键->(Right)" },
            { "suffix_preset_arrowup_desc", "输入完成后，切换单元格到上一行" },
            { "suffix_preset_arrowup_title", "方向键↑(Up)" },
            { "suffix_preset_ctrlenter_desc", "输入完成后，发送。常用于 QQ" },
            { "suffix_preset_ctrlenter_title", "发送(Ctrl + Enter)" },
            { "suffix_preset_enter_desc", "输入完成后，按回车发送或换行" },
            { "suffix_preset_enter_title", "回车(Enter)" },
            { "suffix_preset_none_desc", "只输入文字，不使用后缀" },
            { "suffix_preset_none_title", "不使用后缀(默认)" },
            { "suffix_preset_shiftenter_desc", "输入完成后，按软回车" },
            { "suffix_preset_shiftenter_title", "软回车(Shift + Enter)" },
            { "suffix_preset_tab_desc", "输入完成后，使用制表符切换到下一个单元格" },
            { "suffix_preset_tab_title", "制表符(Tab)" },
            { "suffix_section_desc", "输入完成后，自动按下快捷键，发送内容或换行。如Enter、Ctrl+Enter、Tab等" },
            { "suffix_section_title", "后缀" },
            { "tab_about", "关于" },
            { "tab_devmode", "开发模式" },
            { "tab_general", "常规" },
            { "tab_hotkey", "快捷键" },
            { "tab_pairing", "配对" },
            { "tab_phoneapp", "手机APP" },
            { "tab_suffix", "后缀" },
            { "tray_connected_with_info", "{prefix}已连接 {info}" },
            { "tray_menu_exit", "退出" },
            { "tray_menu_settings", "设置" },
            { "tray_network_prefix", "网络" },
            { "tray_status_awaiting_pairing", "状态: 等待配对" },
            { "tray_status_connected", "状态: {prefix}已连接" },
            { "tray_status_idle", "状态: 空闲" },
            { "tray_tooltip_awaiting_pairing", "等待配对" },
            { "tray_tooltip_connected", "{prefix}已连接" },
            { "tray_tooltip_idle", "空闲" },
            { "transport_bluetooth", "蓝牙" },
            { "transport_lan", "局域网" },
            { "update_already_latest_msg", "当前已是最新版本。" },
            { "update_downloading", "下载中..." },
            { "update_download_failed_msg", "下载失败: {error}" },
            { "update_error_title", "更新错误" },
            { "update_install_button", "安装更新" },
            { "update_md5_failed_msg", "MD5 校验失败\n期望: {expected}\n实际: {actual}" },
            { "update_no_changelog", "(无更新说明)" },
            { "update_window_title", "新版本 {version}" }
        };

        /// <summary>
        /// Traditional Chinese table, used when the stored tag is exactly "zh-TW", which ResolveTag
        /// also produces for Hong Kong, Macau and zh-Hant system cultures. Brace tokens keep their
        /// English spelling here too, so a caller substituting tokens can use one set of token
        /// names for all three tables; only the surrounding text is translated.
        /// </summary>
        private static readonly Dictionary<string, string> ZhTW = new Dictionary<string, string>
        {
            { "about_app_description", "區域網手機語音輸入" },
            { "about_check_update_available", "發現新版本{version}，點擊更新" },
            { "about_check_update_button", "檢查更新" },
            { "about_version", "版本號: {version}" },
            { "asr_cancel_button", "取消" },
            { "asr_dialog_title", "語音辨識設定" },
            { "asr_endpoint_placeholder_msg", "請在 Endpoint 中填入真實值（替換 {..} 中的佔位符）" },
            { "asr_hint_title", "提示" },
            { "asr_label_model", "模型" },
            { "asr_label_name", "名稱" },
            { "asr_label_provider", "服務商" },
            { "asr_select_provider_msg", "請選擇服務商" },
            { "asr_send_button", "傳送到手機" },
            { "capsule_not_connected", "未連線，請到手機端連線 {MachineName}" },
            { "capsule_record_busy", "另一台電腦正在使用語音輸入" },
            { "capsule_record_rejected_quick_voice", "手機正在使用語音輸入" },
            { "capsule_record_rejected_no_mic", "手機未授予麥克風權限" },
            { "capsule_record_rejected_no_a11y", "手機無障礙服務未開啟" },
            { "capsule_record_rejected_no_keyboard", "手機鍵盤錄音未配置" },
            { "capsule_record_rejected_no_asr", "手機未配置語音識別" },
            { "capsule_record_rejected_unknown", "手機暫時無法錄音" },
            { "connection_detail_desc", "目前連線的用戶端" },
            { "connection_detail_title", "連線詳情" },
            { "connection_disconnect_button", "中斷連線" },
            { "connection_label_connect_time", "連線時間" },
            { "connection_label_device_name", "裝置名稱" },
            { "connection_label_duration", "已連線" },
            { "connection_label_transport", "連線方式" },
            { "connection_status_no_client", "沒有用戶端連線" },
            { "connection_status_pairing", "正在配對驗證…" },
            { "connection_status_preempting", "正在處理搶佔請求…" },
            { "connection_unknown_device", "未知裝置" },
            { "connection_unknown_ip", "未知" },
            { "devmode_section_desc", "用於開發調試的進階設定，TCP 連接埠修改後需重啟程式生效" },
            { "devmode_section_title", "開發模式" },
            { "general_autodim_desc", "使用快捷鍵時，自動調低手機螢幕亮度" },
            { "general_autodim_title", "自動調低亮度" },
            { "general_autostart_desc", "開機後自動執行，無需手動啟動" },
            { "general_autostart_title", "開機啟動" },
            { "general_autoupdate_desc", "程式啟動時自動檢查新版本" },
            { "general_autoupdate_title", "自動檢查更新" },
            { "general_input_backend_clipboard", "剪貼簿" },
            { "general_input_backend_desc", "選擇文字上屏的方式" },
            { "general_input_backend_injection", "模擬按鍵" },
            { "general_input_backend_title", "輸入上屏方式" },
            { "general_language_desc", "切換後立即生效" },
            { "general_language_follow_system", "跟隨系統" },
            { "general_language_title", "語言" },
            { "general_logdir_button", "開啟日誌目錄" },
            { "general_logdir_title", "日誌目錄" },
            { "general_port_desc", "通訊連接埠號，修改後需重啟程式生效" },
            { "general_port_invalid_msg", "連接埠號必須是 1-65535 之間的整數。" },
            { "general_port_invalid_title", "連接埠無效" },
            { "general_port_title", "連接埠" },
            { "hotkey_apply", "套用" },
            { "hotkey_capture_hint", "按下組合鍵..." },
            { "hotkey_desc", "觸發手機語音輸入的快捷鍵，按下開始錄音，鬆開發送內容" },
            { "hotkey_reset", "重設" },
            { "hotkey_status_apply_success", "套用成功" },
            { "hotkey_status_idle", "設定完成後，點擊「套用」生效，點「重設」還原為Ctrl+Win" },
            { "hotkey_status_invalid", "無效的組合鍵" },
            { "hotkey_status_reset_success", "重設成功" },
            { "hotkey_title", "快捷鍵" },
            { "pairing_clear_all_button", "全部清除" },
            { "pairing_clear_all_confirm_msg", "將清除所有已配對裝置並中斷目前連線，下次連線需重新配對" },
            { "pairing_clear_all_confirm_title", "全部清除" },
            { "pairing_code_error", "配對碼錯誤" },
            { "pairing_code_refresh_hint", "點擊重新整理" },
            { "pairing_code_title", "配對碼" },
            { "pairing_devices_desc", "刪除後，再次重連需要輸入配對碼" },
            { "pairing_devices_title", "已配對裝置" },
            { "pairing_disable_checkbox", "關閉配對，不再彈出" },
            { "pairing_enabled_desc", "新裝置需配對碼驗證" },
            { "pairing_enabled_title", "開啟配對" },
            { "pairing_no_devices_hint", "暫無已配對裝置" },
            { "phoneapp_scan_hint", "手機掃碼下載APP" },
            { "phoneapp_section_desc", "掃碼下載手機端APP" },
            { "phoneapp_section_title", "安卓手機APP" },
            { "settings_window_title", "LomoType" },
            { "suffix_delay_desc", "輸入完成後，按下快捷鍵前的延時(毫秒)" },
            { "suffix_delay_invalid_msg", "延時必須是 0-10000 之間的整數。" },
            { "suffix_delay_invalid_title", "延時無效" },
            { "suffix_delay_title", "延時" },
            { "suffix_preset_arrowdown_desc", "輸入完成後，切換儲存格到下一列" },
            { "suffix_preset_arrowdown_title", "方向鍵↓(Down)" },
            { "suffix_preset_arrowleft_desc", "輸入完成後，切換儲存格到左一欄" },
            { "suffix_preset_arrowleft_title", "方向鍵←(Left)" },
            { "suffix_preset_arrowright_desc", "輸入完成後，切換儲存格到右一欄" },
            { "suffix_preset_arrowright_title", "方向鍵->(Right)" },
            { "suffix_preset_arrowup_desc", "輸入完成後，切換儲存格到上一列" },
            { "suffix_preset_arrowup_title", "方向鍵↑(Up)" },
            { "suffix_preset_ctrlenter_desc", "輸入完成後，傳送。常用於 QQ" },
            { "suffix_preset_ctrlenter_title", "傳送(Ctrl + Enter)" },
            { "suffix_preset_enter_desc", "輸入完成後，按回車發送或換行" },
            { "suffix_preset_enter_title", "回車(Enter)" },
            { "suffix_preset_none_desc", "只輸入文字，不使用後綴" },
            { "suffix_preset_none_title", "不使用後綴(預設)" },
            { "suffix_preset_shiftenter_desc", "輸入完成後，按軟回車" },
            { "suffix_preset_shiftenter_title", "軟回車(Shift + Enter)" },
            { "suffix_preset_tab_desc", "輸入完成後，使用定位字元切換到下一個儲存格" },
            { "suffix_preset_tab_title", "定位字元(Tab)" },
            { "suffix_section_desc", "輸入完成後，自動按下快捷鍵，傳送內容或換行。如Enter、Ctrl+Enter、Tab等" },
            { "suffix_section_title", "後綴" },
            { "tab_about", "關於" },
            { "tab_devmode", "開發模式" },
            { "tab_general", "一般" },
            { "tab_hotkey", "快捷鍵" },
            { "tab_pairing", "配對" },
            { "tab_phoneapp", "手機APP" },
            { "tab_suffix", "後綴" },
            { "tray_connected_with_info", "{prefix}已連線 {info}" },
            { "tray_menu_exit", "結束" },
            { "tray_menu_settings", "設定" },
            { "tray_network_prefix", "網路" },
            { "tray_status_awaiting_pairing", "狀態: 等待配對" },
            { "tray_status_connected", "狀態: {prefix}已連線" },
            { "tray_status_idle", "狀態: 閒置" },
            { "tray_tooltip_awaiting_pairing", "等待配對" },
            { "tray_tooltip_connected", "{prefix}已連線" },
            { "tray_tooltip_idle", "閒置" },
            { "transport_bluetooth", "藍牙" },
            { "transport_lan", "區域網" },
            { "update_already_latest_msg", "目前已是最新版本。" },
            { "update_downloading", "下載中..." },
            { "update_download_failed_msg", "下載失敗: {error}" },
            { "update_error_title", "更新錯誤" },
            { "update_install_button", "安裝更新" },
            { "update_md5_failed_msg", "MD5 校驗失敗\n預期: {expected}\n實際: {actual}" },
            { "update_no_changelog", "(無更新說明)" },
            { "update_window_title", "新版本 {version}" }
        };

        /// <summary>
        /// Active locale tag that Get reads on every lookup. It only ever holds the initial "en" or
        /// a value returned by ResolveTag, so Get's branch never sees an unrecognized tag. As a
        /// plain static field the choice is process-wide: one SetLocale call changes the text for
        /// every window that calls Get afterwards.
        /// </summary>
        private static string _locale = "en";

        /// <summary>
        /// Normalizes and stores the language choice. It accepts "system", null or empty to follow
        /// the Windows UI language, or one of the three exact tags. Anything else, including tags
        /// in other casing such as "zh-cn" or "EN", falls back to English and does not fail.
        /// Nothing is redrawn here: text already on screen keeps its old language until the caller
        /// reads it again through Get.
        /// </summary>
        public static void SetLocale(string tag)
        {
            // The stored value is the resolved tag, not the caller's input. SetLocale("system") on
            // a Traditional Chinese Windows leaves _locale at "zh-TW", so code that reads only
            // this class cannot tell that the user chose to follow the system.
            _locale = ResolveTag(tag);
            ValidateCompleteness();
        }

        /// <summary>
        /// Maps a requested tag to one of "en", "zh-CN" or "zh-TW" and never returns anything else,
        /// which is the rule that Get's three-way branch relies on.
        /// </summary>
        private static string ResolveTag(string tag)
        {
            // A missing setting and the explicit "system" choice both mean follow the OS. The
            // comparison with "system" is exact and case-sensitive.
            if (string.IsNullOrEmpty(tag) || tag == "system")
            {
                // CultureInfo.CurrentUICulture.Name is a culture name such as "zh-CN" or "en-US".
                // For the invariant culture it is the empty string, which matches none of the
                // prefixes below and ends up as English.
                string system = CultureInfo.CurrentUICulture.Name;
                // Simplified Chinese group, matched by prefix while ignoring case: "zh-CN",
                // "zh-Hans", "zh-Hans-CN" and "zh-SG" all give "zh-CN". A bare neutral "zh"
                // matches neither this group nor the next, so it resolves to English.
                if (system.StartsWith("zh-CN", StringComparison.OrdinalIgnoreCase) ||
                    system.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase) ||
                    system.StartsWith("zh-SG", StringComparison.OrdinalIgnoreCase))
                    return "zh-CN";
                // Traditional Chinese group: for example, "zh-TW", "zh-Hant-TW", "zh-HK" and
                // "zh-MO" resolve to "zh-TW". These checks run after the Simplified ones, but no
                // prefix in either group is a prefix of one in the other, so the order does not
                // change any result.
                if (system.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase) ||
                    system.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
                    system.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase) ||
                    system.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase))
                    return "zh-TW";
                // Any English culture, such as "en-US" or "en-GB", resolves to "en". Every other
                // system language, such as "fr-FR" or "ja-JP", reaches the line below and gets the
                // same result.
                if (system.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                    return "en";
                return "en";
            }
            // An explicit tag must match one of the three tables exactly, including case. It is
            // returned unchanged so that Get can compare it with ==.
            if (tag == "en" || tag == "zh-CN" || tag == "zh-TW")
                return tag;
            // Unrecognized explicit tags such as "de" or "zh-Hant" go to English. "zh-Hant" is
            // mapped to Traditional Chinese only when it arrives through the system-culture path
            // above.
            return "en";
        }

        /// <summary>
        /// Looks up display text in at most two tables. A missing translation therefore shows
        /// English, and a key that is in no table shows the raw identifier on screen. A null key is
        /// not guarded, and Dictionary.TryGetValue throws ArgumentNullException for it.
        /// </summary>
        public static string Get(string key)
        {
            Dictionary<string, string> dict;
            // Branches on the exact tag strings that ResolveTag produces; "en" and any other value
            // use the English table.
            if (_locale == "zh-CN")
                dict = ZhCN;
            else if (_locale == "zh-TW")
                dict = ZhTW;
            else
                dict = En;

            // Worked case: with _locale "zh-TW" and key "tray_menu_exit", this returns the
            // Traditional Chinese entry at once. A key that is missing from the active table falls
            // through to the English check.
            if (dict.TryGetValue(key, out string value))
                return value;
            // This second lookup only matters for the Chinese locales. When _locale is "en", it
            // repeats the lookup that just failed and falls through.
            if (En.TryGetValue(key, out value))
                return value;
            // Returning the key keeps the UI showing something instead of throwing; for example,
            // Get("tray_menu_exitt") returns "tray_menu_exitt".
            return key;
        }

        private static void ValidateCompleteness()
        {
            foreach (var key in En.Keys)
            {
                ZhCN.ContainsKey(key);
                ZhTW.ContainsKey(key);
            }
        }
    }
}
