// SQL Planner site script: collapses and expands the sidebar, remembering the choice.
(function () {
    var sidebar = document.getElementById('spSidebar');
    var toggle = document.getElementById('spSidebarToggle');
    if (!sidebar || !toggle) return;
    if (localStorage.getItem('spSidebarCollapsed') === '1') sidebar.classList.add('collapsed');
    toggle.addEventListener('click', function () {
        var collapsed = sidebar.classList.toggle('collapsed');
        localStorage.setItem('spSidebarCollapsed', collapsed ? '1' : '0');
    });
})();
