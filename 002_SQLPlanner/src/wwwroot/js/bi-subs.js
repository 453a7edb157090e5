// BI Studio: e-mail subscriptions of a saved report (bi.subs.list/save/delete/sendnow). Saving an
// active subscription registers its scheduled task (the answer names it, or says why not);
// "Send now" runs it at once in the web app.
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    var DAYS = ['Mon', 'Tue', 'Wed', 'Thu', 'Fri', 'Sat', 'Sun'];

    BI.subs = {
        // ctx: { dashboardId, widgets [{WidgetId, Title}] }
        open: function (ctx) {
            if (!ctx.dashboardId) { alert('Save the report first, then add a subscription.'); return; }
            var $m = BI.dialog('Subscriptions', '<div class="subs-list"></div><hr><div class="subs-form"></div><div class="subs-msg small mt-2"></div>', [], 'modal-xl');
            var $list = $m.find('.subs-list'), $form = $m.find('.subs-form'), $msg = $m.find('.subs-msg');

            function load() {
                BI.api('bi.subs.list', { dashboardId: ctx.dashboardId }).done(function (list) {
                    $list.html('<table class="table table-sm"><thead><tr><th>Recipients</th><th>Format</th><th>Schedule</th><th>Last run</th><th>Status</th><th></th></tr></thead><tbody>' +
                        (list || []).map(function (s) {
                            return '<tr><td>' + BI.esc(s.Recipients) + '</td><td>' + BI.esc(s.ExportFormat) + '</td><td>' + BI.esc(s.ScheduleType + ' ' + (s.ScheduleTime || '')) +
                                (s.IsActive ? '' : ' (inactive)') + '</td><td>' + BI.esc(s.LastRunText) + '</td><td>' + BI.esc(s.LastStatus || '') +
                                (s.LastError ? '<div class="text-danger small">' + BI.esc(s.LastError) + '</div>' : '') + '</td><td class="text-nowrap text-end">' +
                                '<button type="button" class="btn btn-sm btn-outline-success py-0 s-send" data-id="' + s.SubscriptionId + '">Send now</button> ' +
                                '<button type="button" class="btn btn-sm btn-outline-primary py-0 s-edit" data-id="' + s.SubscriptionId + '">Edit</button> ' +
                                '<button type="button" class="btn btn-sm btn-outline-danger py-0 s-del" data-id="' + s.SubscriptionId + '">Delete</button></td></tr>';
                        }).join('') + '</tbody></table><button type="button" class="btn btn-sm btn-outline-secondary s-new">+ Subscription</button>');
                    $list.find('.s-new').on('click', function () { form({}); });
                    $list.find('.s-edit').on('click', function () { var id = $(this).data('id'); form(list.filter(function (s) { return s.SubscriptionId === id; })[0]); });
                    $list.find('.s-del').on('click', function () {
                        if (confirm('Delete this subscription and its scheduled task?')) BI.api('bi.subs.delete', { subscriptionId: $(this).data('id') }).done(load);
                    });
                    $list.find('.s-send').on('click', function () {
                        $msg.text('Sending...');
                        BI.api('bi.subs.sendnow', { subscriptionId: $(this).data('id') }).done(function (r) {
                            // "error" carries the run's status (Success, Failed, Skipped).
                            $msg.text('Send now: ' + r.error + (r.lastError ? ' - ' + r.lastError : '') + ' (' + r.lastRunText + ')');
                            load();
                        });
                    });
                });
            }

            function form(s) {
                var widgets = [[0, 'All widgets']].concat((ctx.widgets || []).map(function (w) { return [w.WidgetId, w.Title || ('Widget ' + w.WidgetId)]; }));
                var days = (s.ScheduleDays || 'Mon').split(',');
                $form.html('<div class="row g-2">' +
                    '<div class="col-md-6"><label class="form-label small">Recipients (; or , between addresses)</label><input class="form-control form-control-sm" name="recipients"></div>' +
                    '<div class="col-md-6"><label class="form-label small">Subject ({ReportName} {RunDate} {RunTime} {RunDateTime} {RowCount})</label><input class="form-control form-control-sm" name="subject"></div>' +
                    '<div class="col-12"><label class="form-label small">Message</label><textarea class="form-control form-control-sm" rows="2" name="messageBody"></textarea></div>' +
                    '<div class="col-md-2"><label class="form-label small">Format</label><select class="form-select form-select-sm" name="exportFormat">' + BI.options(['HTML', 'Excel', 'CSV'], s.ExportFormat || 'HTML') + '</select></div>' +
                    '<div class="col-md-3"><label class="form-label small">Widget</label><select class="form-select form-select-sm" name="widgetId">' + BI.options(widgets, s.WidgetId || 0) + '</select></div>' +
                    '<div class="col-md-2"><label class="form-label small">Schedule</label><select class="form-select form-select-sm" name="scheduleType">' + BI.options(['Daily', 'Weekly', 'Monthly', 'Hourly', 'Minute', 'Once'], s.ScheduleType || 'Daily') + '</select></div>' +
                    '<div class="col-md-2"><label class="form-label small">Time</label><input type="time" class="form-control form-control-sm" name="scheduleTime"></div>' +
                    '<div class="col-md-1"><label class="form-label small">Day</label><input type="number" min="1" max="31" class="form-control form-control-sm" name="scheduleDayOfMonth" title="Day of month (Monthly)"></div>' +
                    '<div class="col-md-2"><label class="form-label small">Every (min / h)</label><input type="number" min="1" class="form-control form-control-sm" name="intervalMinutes" title="Minute: minutes; Hourly: hours"></div>' +
                    '<div class="col-md-6 small">Weekly on: ' + DAYS.map(function (d) {
                        return '<label class="me-2"><input type="checkbox" class="s-day" value="' + d + '"' + (days.indexOf(d) >= 0 ? ' checked' : '') + '> ' + d + '</label>';
                    }).join('') + '</div>' +
                    '<div class="col-md-3"><label class="form-label small">Send only with at least N rows</label><input type="number" min="0" class="form-control form-control-sm" name="minRowsThreshold"></div>' +
                    '<div class="col-md-3"><label class="form-label small">Rows per widget</label><input type="number" min="1" class="form-control form-control-sm" name="maxRowsPerWidget"></div>' +
                    '<div class="col-md-6"><label class="form-label small">Parameter values, e.g. {"Region": "1"}</label><input class="form-control form-control-sm font-monospace" name="paramSnapshot"></div>' +
                    '<div class="col-md-6 pt-4 small"><label class="me-3"><input type="checkbox" name="includeData"> Data in the mail</label>' +
                    '<label class="me-3"><input type="checkbox" name="includeSubReports"> Drill-downs</label><label><input type="checkbox" name="isActive"> Active (scheduled)</label></div>' +
                    '<div class="col-12"><button type="button" class="btn btn-sm btn-primary s-save">Save subscription</button></div></div>');
                $form.find('[name=recipients]').val(s.Recipients || '');
                $form.find('[name=subject]').val(s.Subject || '{ReportName} {RunDate}');
                $form.find('[name=messageBody]').val(s.MessageBody || '');
                $form.find('[name=scheduleTime]').val(s.ScheduleTime || '07:00');
                $form.find('[name=scheduleDayOfMonth]').val(s.ScheduleDayOfMonth || '');
                $form.find('[name=intervalMinutes]').val(s.IntervalMinutes || '');
                $form.find('[name=minRowsThreshold]').val(s.MinRowsThreshold || 0);
                $form.find('[name=maxRowsPerWidget]').val(s.MaxRowsPerWidget || 500);
                $form.find('[name=paramSnapshot]').val(s.ParamSnapshotJson || '');
                $form.find('[name=includeData]').prop('checked', s.SubscriptionId ? !!s.IncludeData : true);
                $form.find('[name=includeSubReports]').prop('checked', !!s.IncludeSubReports);
                $form.find('[name=isActive]').prop('checked', s.SubscriptionId ? !!s.IsActive : true);
                $form.find('.s-save').on('click', function () {
                    var body = { subscriptionId: s.SubscriptionId || 0, dashboardId: ctx.dashboardId };
                    $form.find('[name]').each(function () { body[this.name] = this.type === 'checkbox' ? this.checked : $(this).val(); });
                    body.scheduleDays = $form.find('.s-day:checked').map(function () { return this.value; }).get().join(',');
                    body.paramSnapshot = BI.json(body.paramSnapshot, {});
                    BI.api('bi.subs.save', body).done(function (r) {
                        if (r.error) { $msg.text(r.error); return; }
                        $msg.text('Saved. ' + (r.taskName ? 'Scheduled task: ' + r.taskName : '') + (r.scheduleError ? 'The schedule was not created: ' + r.scheduleError : ''));
                        $form.empty();
                        load();
                    });
                });
            }
            load();
        }
    };
})(window.BI, jQuery);
