// BI Studio: usage of the reports (bi.usage.summary {days, dashboardId, userName}): most viewed
// reports, views by user and the latest opens, over the last 7/30/90/365 days.
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    function rows(list, cols) {
        return '<table class="table table-sm"><thead><tr>' + cols.map(function (c) { return '<th>' + c[1] + '</th>'; }).join('') + '</tr></thead><tbody>' +
            (list || []).map(function (r) { return '<tr>' + cols.map(function (c) { return '<td>' + BI.esc(r[c[0]]) + '</td>'; }).join('') + '</tr>'; }).join('') +
            '</tbody></table>';
    }
    BI.usage = {
        open: function (dashboardId) {
            var $m = BI.dialog('Report usage', '<div class="d-flex gap-2 mb-2">' +
                '<select class="form-select form-select-sm w-auto u-days">' + BI.options([['7', 'Last 7 days'], ['30', 'Last 30 days'], ['90', 'Last 90 days'], ['365', 'Last year']], '30') + '</select>' +
                '<select class="form-select form-select-sm w-auto u-dash"><option value="0">All reports</option></select>' +
                '<select class="form-select form-select-sm w-auto u-user"><option value="">All users</option></select></div><div class="u-body"></div>', [], 'modal-xl');
            var first = true;
            function load() {
                BI.api('bi.usage.summary', { days: +$m.find('.u-days').val(), dashboardId: +$m.find('.u-dash').val(), userName: $m.find('.u-user').val() || null })
                    .done(function (s) {
                        if (first) {
                            first = false;
                            $m.find('.u-dash').append(BI.options((s.FilterReports || []).map(function (r) { return [r.DashboardId, r.Title]; }), dashboardId || 0));
                            $m.find('.u-user').append(BI.options(s.FilterUsers || []));
                            if (dashboardId && $m.find('.u-dash').val() === String(dashboardId)) { load(); return; }
                        }
                        $m.find('.u-body').html('<p><b>' + s.TotalViews + '</b> view(s) in the last ' + s.Days + ' days.</p>' +
                            '<div class="row"><div class="col-md-6"><h6>Most viewed</h6>' + rows(s.TopReports, [['Title', 'Report'], ['Views', 'Views'], ['LastText', 'Last']]) +
                            '</div><div class="col-md-6"><h6>By user</h6>' + rows(s.ByUser, [['UserName', 'User'], ['Views', 'Views'], ['LastText', 'Last']]) + '</div></div>' +
                            '<h6>Recent</h6>' + rows(s.Recent, [['WhenText', 'When'], ['Title', 'Report'], ['UserName', 'User'], ['Action', 'Action']]));
                    });
            }
            $m.find('select').on('change', load);
            load();
        }
    };
})(window.BI, jQuery);
