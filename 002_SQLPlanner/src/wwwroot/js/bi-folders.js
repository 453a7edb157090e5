// BI Studio: folders and their permissions (bi.folder.*, bi.folderperm.*; admins only), and the
// report list the designer opens reports from (bi.dashboard.list, bi.dashboard.setfolder).
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    BI.folders = {
        list: function () { return BI.api('bi.folder.list'); },

        // The designer's "Open" dialog. ctx: { builderUrl, viewerUrl, folders }
        openReport: function (ctx) {
            var $m = BI.dialog('Open a report', '<div class="d-flex gap-2 mb-2">' +
                '<select class="form-select form-select-sm w-auto o-filter">' + BI.options([['all', 'All reports'], ['mine', 'Mine'], ['shared', 'Shared with me'], ['editable', 'I can edit']], 'all') + '</select>' +
                '<select class="form-select form-select-sm w-auto o-folder"><option value="">Any folder</option><option value="0">Home</option>' +
                BI.options(ctx.folders.filter(function (f) { return !f.IsHome; }).map(function (f) { return [f.FolderId, f.Name]; })) + '</select>' +
                '<input class="form-control form-control-sm o-q" placeholder="Search"></div><div class="o-list"></div>', [], 'modal-xl');
            var all = [], home = (ctx.folders.filter(function (f) { return f.IsHome; })[0] || {}).FolderId;
            function draw() {
                var f = $m.find('.o-filter').val(), fo = $m.find('.o-folder').val(), q = $m.find('.o-q').val().toLowerCase();
                var list = all.filter(function (d) {
                    var fid = d.FolderId || 0;
                    if (f === 'mine' && !d.IsOwner || f === 'shared' && d.IsOwner || f === 'editable' && !d.CanEdit) return false;
                    if (fo === '0' && fid !== 0 && fid !== home) return false;
                    if (fo && fo !== '0' && String(fid) !== fo) return false;
                    return !q || (d.Title || '').toLowerCase().indexOf(q) >= 0;
                });
                var moves = '<option value="">Move to...</option>' + BI.options(ctx.folders.map(function (x) { return [x.FolderId, x.Name]; }));
                $m.find('.o-list').html('<table class="table table-sm table-hover"><thead><tr><th>Report</th><th>Folder</th><th>Widgets</th><th>Modified</th><th></th></tr></thead><tbody>' +
                    list.map(function (d) {
                        return '<tr><td>' + BI.esc(d.Title) + '<div class="small text-muted">' + (d.IsOwner ? 'yours' : 'shared with you') + '</div></td><td>' + BI.esc(d.FolderName || 'Home') +
                            '</td><td>' + d.WidgetCount + '</td><td>' + BI.esc(d.ModifiedText) + '</td><td class="text-end text-nowrap">' +
                            (d.CanEdit ? '<a class="btn btn-sm btn-primary py-0" href="' + ctx.builderUrl + '?id=' + d.DashboardId + '">Open</a> ' : '') +
                            '<a class="btn btn-sm btn-outline-success py-0" href="' + ctx.viewerUrl + '?id=' + d.DashboardId + '">View</a> ' +
                            (d.CanEdit ? '<select class="form-select form-select-sm d-inline-block w-auto py-0 o-move" data-id="' + d.DashboardId + '">' + moves + '</select>' : '') +
                            '</td></tr>';
                    }).join('') + '</tbody></table>');
            }
            function load() { BI.api('bi.dashboard.list').done(function (l) { all = l || []; draw(); }); }
            $m.on('change keyup', '.o-filter, .o-folder, .o-q', draw);
            $m.on('change', '.o-move', function () {
                if (!this.value) return;
                BI.api('bi.dashboard.setfolder', { dashboardId: $(this).data('id'), folderId: +this.value }).done(load);
            });
            load();
        },

        // Folder administration: create, rename, delete, and who may view/create/write/delete in each.
        manage: function (onChange) {
            var $m = BI.dialog('Folders', '<div class="f-list"></div><hr><div class="f-perm"></div>', [], 'modal-xl');
            function load() {
                BI.folders.list().done(function (list) {
                    $m.find('.f-list').html('<table class="table table-sm"><tbody>' + (list || []).map(function (f) {
                        return '<tr><td>' + BI.esc(f.Name) + (f.IsHome ? ' <span class="badge bg-secondary">home</span>' : '') + '</td><td>' + f.ReportCount + ' report(s)</td>' +
                            '<td class="text-end">' + (f.IsHome ? '' : '<button type="button" class="btn btn-sm btn-outline-primary py-0 f-ren" data-id="' + f.FolderId + '" data-name="' + BI.esc(f.Name) + '">Rename</button> ' +
                                '<button type="button" class="btn btn-sm btn-outline-danger py-0 f-del" data-id="' + f.FolderId + '">Delete</button> ') +
                            '<button type="button" class="btn btn-sm btn-outline-secondary py-0 f-perms" data-id="' + f.FolderId + '" data-name="' + BI.esc(f.Name) + '">Permissions</button></td></tr>';
                    }).join('') + '</tbody></table><div class="input-group input-group-sm w-50"><input class="form-control f-new" placeholder="New folder name">' +
                        '<button type="button" class="btn btn-primary f-add">Add folder</button></div>');
                    if (onChange) onChange(list);
                });
            }
            function save(id, name) {
                BI.api('bi.folder.save', { folderId: id, name: name }).done(function (r) { if (r.error) alert(r.error); load(); });
            }
            function perms(fid, fname) {
                $.when(BI.api('bi.folderperm.users'), BI.api('bi.folderperm.list', { folderId: fid })).done(function (u, g) {
                    var users = u[0] || [], grants = g[0] || [];
                    var h = '<h6>Permissions on ' + BI.esc(fname) + '</h6><table class="table table-sm"><thead><tr><th>User</th><th>View</th><th>Create</th><th>Write</th><th>Delete</th></tr></thead><tbody>';
                    users.forEach(function (usr) {
                        var gr = grants.filter(function (x) { return x.AppUserGuid === usr.Guid; })[0] || {};   // both normalised by the server
                        h += '<tr data-guid="' + BI.esc(usr.Guid) + '" data-name="' + BI.esc(usr.UserName) + '"><td>' + BI.esc(usr.UserName) + (usr.IsAdmin ? ' (admin)' : '') + '</td>' +
                            ['CanView', 'CanCreate', 'CanWrite', 'CanDelete'].map(function (k) { return '<td><input type="checkbox" data-k="' + k + '"' + (gr[k] ? ' checked' : '') + '></td>'; }).join('') + '</tr>';
                    });
                    $m.find('.f-perm').html(h + '</tbody></table>').find(':checkbox').on('change', function () {
                        var $tr = $(this).closest('tr'), c = function (k) { return $tr.find('[data-k=' + k + ']').is(':checked'); };
                        BI.api('bi.folderperm.set', { folderId: fid, guid: String($tr.data('guid')), userName: String($tr.data('name')),
                            view: c('CanView'), create: c('CanCreate'), write: c('CanWrite'), 'delete': c('CanDelete') });
                    });
                });
            }
            $m.on('click', '.f-add', function () { save(0, $m.find('.f-new').val()); });
            $m.on('click', '.f-ren', function () { var n = prompt('Folder name', $(this).data('name')); if (n) save($(this).data('id'), n); });
            $m.on('click', '.f-del', function () {
                if (confirm('Delete this folder?')) BI.api('bi.folder.delete', { folderId: $(this).data('id') }).done(function (r) { if (r.error) alert(r.error); load(); });
            });
            $m.on('click', '.f-perms', function () { perms($(this).data('id'), $(this).data('name')); });
            load();
        }
    };
})(window.BI, jQuery);
